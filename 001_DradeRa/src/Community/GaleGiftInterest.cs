/*
 * A flags set; interests combine with bitwise OR, so Soaring | Sounds is 3.
 */
using System;

namespace DradeRa.Community
{
    [Flags]
    public enum GaleGiftInterest
    {
        None = 0,
        Soaring = 1,
        Sounds = 2,
        SharedAdventure = 4,
    }
}
