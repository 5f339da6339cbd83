/*
 * Tracks a yearly twelve-step Halloween evening. Plan opens a run for a year after the last
 * completed one. Advance moves through steps 0 to 11 and closes the run on the call made at step
 * 11. TryRead accepts saved JSON only when Valid holds.
 */
using System;
using UnityEngine;

namespace DradeRa.Halloween {
[Serializable] public sealed class HalloweenEveningState {
 public int version=1, plannedYear=0, step=0, lastCompletedYear=0, startedDay=-1, firstCompletedDay=-1, lastCompletedDay=-1, celebrations=0;
 public bool IsActive => plannedYear > 0;
 /// <summary>
 /// With zero celebrations, every completion field must be unset.
 /// </summary>
 public bool Valid => version == 1 && plannedYear >= 0 && lastCompletedYear >= 0 && (plannedYear == 0 || plannedYear > lastCompletedYear) && step >= 0 && step <= 11 && startedDay >= -1 && firstCompletedDay >= -1 && lastCompletedDay >= firstCompletedDay && celebrations >= 0 && celebrations <= lastCompletedYear && (plannedYear == 0 || startedDay >= 0) && (celebrations == 0 ? lastCompletedYear == 0 && firstCompletedDay == -1 && lastCompletedDay == -1 : lastCompletedYear > 0 && firstCompletedDay >= 0);
 public bool Plan(int year, int day) { if (!Valid || IsActive || year <= lastCompletedYear || day < 0 || day < lastCompletedDay) return false; plannedYear = year; startedDay = day; step = 0; return true; }
 /// <summary>
 /// The caller's expectedStep must match, so a repeated or stale call returns false instead of
 /// skipping a step.
 /// </summary>
 public bool Advance(int expectedStep, int day) { if (!Valid || !IsActive || step != expectedStep || day < startedDay) return false; if (step < 11) { step++; return true; } lastCompletedYear=plannedYear; plannedYear=0; step=0; lastCompletedDay=day; if(firstCompletedDay<0)firstCompletedDay=day; celebrations++; return true; }
 /// <summary>
 /// Empty input gives a fresh state. A parsed but invalid state returns false, yet value stays set.
 /// </summary>
 public static bool TryRead(string json,out HalloweenEveningState value){value=null;if(string.IsNullOrEmpty(json)){value=new HalloweenEveningState();return true;}try{value=JsonUtility.FromJson<HalloweenEveningState>(json);return value!=null&&value.Valid;}catch(ArgumentException){return false;}}
}
}
