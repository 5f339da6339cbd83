/*
 * Keeps the game's locally stored progress in step with a remote account service, and lets the
 * player link devices, switch between linked players and settle conflicts from the loading-screen
 * menu. One persistent instance is created before the first scene loads. Its Start coroutine loads
 * the saved player profiles, finishes any interrupted player switch, then runs Sync every 30 real
 * seconds while a player is linked and idle. Network flows are coroutines run through Guarded,
 * which flattens nested enumerators and turns any exception into a status message with busy
 * cleared. Request leaves the HTTP code and body in shared fields that each caller reads right
 * after yielding it, and the busy flag keeps these flows from overlapping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using SyncedPlayerPrefs = DradeRa.Persistence.SyncedPlayerPrefs;

public sealed class FantasyAccountSync : MonoBehaviour
{
    /// <summary>
    /// Base address put in front of every request path in Request.
    /// </summary>
    public const string Api = "https://accounts.example";
    /// <summary>
    /// One linked player: the device's bearer token and the account identity; owner alone shows the
    /// "LINK ANOTHER DEVICE" button.
    /// </summary>
    [Serializable] public sealed class Credentials { public string token, deviceId, accountId, accountName; public bool owner; }
    /// <summary>
    /// Contents of account-players.json; activeAccountId picks which entry becomes credentials at
    /// load.
    /// </summary>
    [Serializable] public sealed class Profiles { public string activeAccountId; public Credentials[] players = Array.Empty<Credentials>(); }
    /// <summary>
    /// Per-player record of the last server revision synced and the hash of the local package at
    /// that moment; Sync compares both against the server and the current capture.
    /// </summary>
    [Serializable] public sealed class State { public int revision; public string hash; }
    /// <summary>
    /// One shape for every server reply; each caller reads only the fields its endpoint is expected
    /// to fill (code after pairing, token and identity after a claim, revision and package for
    /// saves).
    /// </summary>
    [Serializable] sealed class Reply { public int revision; public FantasySaveTransfer.Package package; public string token, deviceId, accountId, accountName, code; }
    /// <summary>
    /// PUT body; baseRevision is the revision the local copy was built on, and Sync treats a 409
    /// reply as another device having saved first.
    /// </summary>
    [Serializable] sealed class Upload { public int baseRevision; public FantasySaveTransfer.Package package; }
    [Serializable] sealed class Claim { public string code, name; }
    Profiles profiles = new();
    Credentials credentials; State state; Reply remote;
    /// <summary>
    /// busy starts true so Busy reports true and the menu buttons stay disabled until Start
    /// finishes loading; conflict pauses periodic sync until Choose clears it; recoveryFailed stops
    /// the loop for the session.
    /// </summary>
    bool busy = true, modal, conflict, recoveryFailed;
    /// <summary>
    /// Written by Request and read by its caller right after the yield, so a second request in
    /// flight would overwrite them.
    /// </summary>
    long response;
    string responseText = "", status = "Not linked. Local play remains available.";
    string pairCode = "", issuedCode = "";
    Vector2 scroll; GUIStyle accountLabel, accountButton, accountInput;
    public static FantasyAccountSync Instance { get; private set; }
    public static bool ModalOpen => Instance && Instance.modal;
    /// <summary>
    /// A failed recovery keeps this true for the session even after busy is cleared.
    /// </summary>
    public static bool Busy => Instance && (Instance.busy || Instance.recoveryFailed);
    string FilePath(string name) => Path.Combine(DradeRa.Branding.HavenlingsBrand.PersistentDataPath, name);
    /// <summary>
    /// Save replacement, switching, linking, choosing and the account UI are all limited to this
    /// scene.
    /// </summary>
    bool Menu => SceneManager.GetActiveScene().name == "LoadingScreen";
    /// <summary>
    /// Marker that Link writes when no save exists yet; Sync and Link wait for it.
    /// </summary>
    bool InventoryReady => File.Exists(FilePath("save-inventory-complete"));
    /// <summary>
    /// Needs credentials set; accountId "abc" and suffix "state" give
    /// "AccountPlayers/abc-state.json".
    /// </summary>
    string PlayerPath(string suffix) => FilePath("AccountPlayers/" + credentials.accountId + "-" + suffix + ".json");

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Initialize()
    {
        // The editor never gets an instance, and an existing one is reused.
        if (Application.isEditor || Instance) return;
        GameObject host = new("Account sync");
        // Kept across scene loads so the 30-second loop and the menu UI persist.
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<FantasyAccountSync>();
    }

    IEnumerator Start()
    {
        // Instance is published before the one-frame wait, so the static checks see this object
        // while loading is put off to the next frame.
        Instance = this; yield return null;
        if (DradeRaSave.IsContractTestActive) { UnityEngine.Object.Destroy(gameObject); yield break; }
        // Any exception while loading, including an incomplete player switch, leaves Busy true for
        // the session and the sync loop never starts.
        try { LoadProfiles(); }
        catch (Exception) { recoveryFailed = true; status = "A saved player switch needs recovery. Your backups are retained; no progress will be uploaded."; }
        busy = false;
        if (recoveryFailed) yield break;
        while (true)
        {
            // Guarded is yielded, so the loop waits for a sync to finish before the next 30-second
            // wait.
            if (credentials != null && InventoryReady && !busy && !conflict && !DradeRaSave.IsContractTestActive)
                yield return Guarded(Sync());
            yield return new WaitForSecondsRealtime(30);
        }
    }

    void LoadProfiles()
    {
        // Called before profiles are read so any interrupted replacement inside SyncedPlayerPrefs
        // is handled first.
        SyncedPlayerPrefs.RecoverPendingReplacement();
        if (File.Exists(FilePath("account-players.json"))) profiles = JsonUtility.FromJson<Profiles>(File.ReadAllText(FilePath("account-players.json")));
        // Drops entries whose accountId is not a GUID or whose token is empty; an entry with
        // accountId "guest" is removed.
        profiles.players = profiles.players.Where(p => Guid.TryParse(p.accountId, out _) && !string.IsNullOrEmpty(p.token)).ToArray();
        string switchMarker = FilePath("account-switch-pending.json");
        // SwitchPlayer writes this marker before replacing saves and deletes it last, so its
        // presence means a switch stopped partway; the switch is replayed from that player's local
        // copy, and the marker is deleted only after profiles are saved.
        if (File.Exists(switchMarker))
        {
            string nextId = File.ReadAllText(switchMarker);
            // Throwing here sends Start into recovery-failed mode with saves left as they are.
            if (profiles.players.FirstOrDefault(p => p.accountId == nextId) == null) throw new InvalidDataException("Incomplete account switch.");
            SyncedPlayerPrefs.ReplaceFromCloud(JsonUtility.FromJson<FantasySaveTransfer.Package>(File.ReadAllText(FilePath("AccountPlayers/" + nextId + "-local.json"))));
            profiles.activeAccountId = nextId; SaveProfiles(); File.Delete(switchMarker);
        }
        // Null when no active id matches, which leaves the device unlinked.
        credentials = profiles.players.FirstOrDefault(p => p.accountId == profiles.activeAccountId);
        SyncedPlayerPrefs.BackupOwner = credentials?.accountId ?? "unlinked";
        // Must follow the credentials assignment because PlayerPath reads credentials.accountId.
        LoadState();
        if (credentials != null) status = "Playing as " + credentials.accountName + ". Checking saved progress…";
    }

    void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>
    /// Hashes a normalized copy: version fixed at 1, entries sorted by key with ordinal comparison,
    /// and only the value field matching each entry's type kept. An "int" entry with a leftover
    /// floatValue of 2.5 hashes the same as with 0, and entry order does not matter.
    /// </summary>
    public static string Hash(FantasySaveTransfer.Package package)
    {
        FantasySaveTransfer.Package clone = new()
        {
            version = 1,
            entries = package.entries.OrderBy(e => e.key, StringComparer.Ordinal)
                .Select(e => new FantasySaveTransfer.Entry
                {
                    key = e.key,
                    type = e.type,
                    intValue = e.type == "int" ? e.intValue : 0,
                    floatValue = e.type == "float" ? e.floatValue : 0,
                    stringValue = e.type == "string" ? e.stringValue : null
                }).ToArray()
        };
        using SHA256 sha = SHA256.Create();
        // SHA-256 of the UTF-8 JSON, rendered as 64 lowercase hex characters with the dashes
        // removed.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(JsonUtility.ToJson(clone))))
            .Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Results land in response and responseText rather than being returned, since an iterator
    /// cannot return a value. With authenticated set, credentials must be non-null unless
    /// overrideToken is given.
    /// </summary>
    IEnumerator Request(string method, string path, string json = null, bool authenticated = true, string overrideToken = null)
    {
        using UnityWebRequest request = new(Api + path, method);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.timeout = 12;
        // No redirect is followed, so a redirect reply comes back as its own status code and the
        // caller treats it as a failure.
        request.redirectLimit = 0;
        if (json != null)
        {
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            request.SetRequestHeader("Content-Type", "application/json");
        }
        if (authenticated) request.SetRequestHeader("Authorization", "Bearer " + (overrideToken ?? credentials.token));
        yield return request.SendWebRequest();
        // During a contract test the reply is blanked to code 0, which every caller treats as a
        // failure.
        if (DradeRaSave.IsContractTestActive)
        {
            response = 0;
            responseText = "";
            yield break;
        }
        response = request.responseCode;
        responseText = request.downloadHandler.text;
    }

    /// <summary>
    /// Runs the operation by hand with a stack, so any IEnumerator it yields (Request, Sync) is
    /// stepped inline inside the same try instead of being handed to Unity as a separate coroutine.
    /// Other yielded values, such as web request operations and waits, pass up to Unity. When Sync
    /// yields Request, Request is pushed; when it finishes it is popped and disposed, and Sync
    /// resumes.
    /// </summary>
    IEnumerator Guarded(IEnumerator operation)
    {
        Stack<IEnumerator> stack = new();
        stack.Push(operation);
        while (stack.Count > 0)
        {
            object yielded;
            bool failed = false;
            try
            {
                IEnumerator current = stack.Peek();
                if (!current.MoveNext())
                {
                    // Disposing a finished iterator runs its using blocks; for Request this
                    // disposes the web request.
                    if (stack.Pop() is IDisposable disposable) disposable.Dispose();
                    continue;
                }
                yielded = current.Current;
            }
            catch (Exception)
            {
                yielded = null;
                failed = true;
            }
            if (failed)
            {
                // Every pending enumerator is disposed so their using blocks run; the exception is
                // swallowed and busy is reset so later flows can start.
                foreach (IEnumerator abandoned in stack)
                    if (abandoned is IDisposable disposable) disposable.Dispose();
                busy = false;
                status = "Sync could not finish. Local progress is retained; try again at the main menu.";
                yield break;
            }
            if (yielded is IEnumerator nested) stack.Push(nested);
            else yield return yielded;
        }
    }

    /// <summary>
    /// Falls back to revision 0 and a null hash when no player is linked or no state file exists.
    /// </summary>
    void LoadState() => state = credentials != null && File.Exists(PlayerPath("state")) ? JsonUtility.FromJson<State>(File.ReadAllText(PlayerPath("state"))) : new State();
    void Persist() => SyncedPlayerPrefs.WriteAtomic(PlayerPath("state"), JsonUtility.ToJson(state));

    /// <summary>
    /// Writes the profiles, including tokens, to a side file and swaps it into place. On macOS the
    /// empty side file is set to mode 600 before any content is written, and a chmod failure throws
    /// before the real file is touched.
    /// </summary>
    void SaveProfiles()
    {
        string profilesPath = FilePath("account-players.json"), privatePath = profilesPath + ".private";
        File.WriteAllText(privatePath, string.Empty);
        if (Application.platform == RuntimePlatform.OSXPlayer)
        {
            System.Diagnostics.ProcessStartInfo chmod = new("/bin/chmod", "600 \"" + privatePath.Replace("\"", "\\\"") + "\"") { UseShellExecute = false, CreateNoWindow = true };
            using System.Diagnostics.Process process = System.Diagnostics.Process.Start(chmod); process?.WaitForExit();
            if (process == null || process.ExitCode != 0) throw new IOException("Credential permissions could not be set.");
        }
        File.WriteAllText(privatePath, JsonUtility.ToJson(profiles));
        // File.Replace needs an existing target, so the first save moves the file instead.
        if (File.Exists(profilesPath)) File.Replace(privatePath, profilesPath, null); else File.Move(privatePath, profilesPath);
    }

    /// <summary>
    /// Order matters: snapshot the current player, validate the target copy, write the switch
    /// marker, replace saves, save profiles, then delete the marker. Stopping anywhere after the
    /// marker lets LoadProfiles replay the switch. next == credentials compares references.
    /// </summary>
    void SwitchPlayer(Credentials next)
    {
        if (busy || !Menu || next == credentials) return;
        if (credentials != null) SyncedPlayerPrefs.WriteAtomic(PlayerPath("local"), JsonUtility.ToJson(SyncedPlayerPrefs.Capture()));
        string localPath = FilePath("AccountPlayers/" + next.accountId + "-local.json");
        if (!File.Exists(localPath)) { status = "This player needs to finish linking before switching."; return; }
        FantasySaveTransfer.Package copy = JsonUtility.FromJson<FantasySaveTransfer.Package>(File.ReadAllText(localPath));
        // Validation comes before the marker, so a bad copy throws with nothing replaced yet.
        FantasySaveTransfer.Validate(copy);
        SyncedPlayerPrefs.WriteAtomic(FilePath("account-switch-pending.json"), next.accountId);
        SyncedPlayerPrefs.ReplaceFromCloud(copy);
        credentials = next; profiles.activeAccountId = next.accountId; SaveProfiles(); LoadState();
        conflict = false; issuedCode = ""; SyncedPlayerPrefs.BackupOwner = next.accountId;
        File.Delete(FilePath("account-switch-pending.json"));
        // Starts a sync at once so the new player's state is checked against the server.
        status = "Playing as " + next.accountName; RefreshMenu(); StartCoroutine(Guarded(Sync()));
    }

    /// <summary>
    /// Flow: capture and hash the local saves, fetch the server copy, then either handle a revision
    /// change (conflict, download or defer) or upload if the local hash differs from the last
    /// synced one.
    /// </summary>
    IEnumerator Sync()
    {
        // Also returns when another flow holds busy, which makes the periodic call and a "SYNC
        // NOW" press safe to overlap.
        if (busy || !InventoryReady || credentials == null || DradeRaSave.IsContractTestActive) yield break;
        busy = true;
        FantasySaveTransfer.Package local = SyncedPlayerPrefs.Capture();
        FantasySaveTransfer.Validate(local);
        string localHash = Hash(local);
        yield return Request("GET", "/v1/save");
        // 401 means the token is no longer accepted; any other non-200 code is treated as offline.
        if (response != 200) { status = response == 401 ? "Device access expired or revoked. Link again to reconnect." : "Offline. Your progress is saved on this device."; busy = false; yield break; }
        remote = JsonUtility.FromJson<Reply>(responseText);
        // The exception is caught by Guarded, which clears busy and leaves local saves alone.
        if (remote.accountId != credentials.accountId) throw new InvalidDataException("Account identity mismatch.");
        // A revision below 1 or a missing package means the account has no server save, so nothing
        // is uploaded from here.
        if (remote.revision < 1 || remote.package == null)
        {
            status = "The account is waiting for its first Mac save.";
            busy = false; yield break;
        }
        FantasySaveTransfer.Validate(remote.package);
        // The server moved since the last sync, so local changes can't be uploaded on top of it
        // without a decision.
        if (remote.revision != state.revision)
        {
            if (HasConflict(state.revision, remote.revision, localHash, state.hash, Hash(remote.package)))
            {
                conflict = true;
                status = "Both this device and the account have changed. Both copies are kept. Choose at the main menu.";
                // Only the local copy is backed up under a UTC timestamp; the saves stay as they
                // are until Choose runs.
                SyncedPlayerPrefs.WriteAtomic(FilePath("CloudSaveBackups/" + credentials.accountId + "/conflict-local-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffff") + ".json"), JsonUtility.ToJson(local));
            }
            else if (Menu)
            {
                SyncedPlayerPrefs.ReplaceFromCloud(remote.package);
                // The hash is taken from a fresh capture after the replacement, so it matches what
                // the next Sync will hash locally.
                state.revision = remote.revision; state.hash = Hash(SyncedPlayerPrefs.Capture()); Persist();
                status = "Account progress downloaded.";
                RefreshMenu();
            }
            else status = "New account progress is available. Return to the main menu to load it.";
            busy = false; yield break;
        }
        // The same revision and an unchanged local hash mean there is nothing to send.
        if (localHash == state.hash) { status = "All progress is synced."; busy = false; yield break; }
        yield return Request("PUT", "/v1/save", JsonUtility.ToJson(new Upload { baseRevision = state.revision, package = local }));
        if (response == 200)
        {
            Reply uploaded = JsonUtility.FromJson<Reply>(responseText);
            // Stores the hash of the package actually uploaded, not of a later capture.
            state.revision = uploaded.revision; state.hash = localHash; Persist();
            status = "All progress is synced.";
        }
        else if (response == 409) { conflict = true; status = "Another device saved first. Both copies are kept; choose at the main menu."; }
        else status = "Could not upload. Your progress is saved on this device.";
        busy = false;
    }

    void RefreshMenu()
    {
        BrandedLoadingScreen loading = UnityEngine.Object.FindFirstObjectByType<BrandedLoadingScreen>();
        if (loading) loading.RefreshAfterCloudSync();
    }

    /// <summary>
    /// Remote 3 against local 5 is a conflict because the server went back. Local 0 means never
    /// synced, so only the first test matters. Local 4 and remote 6 with the local hash unchanged
    /// since the sync means no conflict and a download. A changed local hash is a conflict unless
    /// it equals the remote hash.
    /// </summary>
    public static bool HasConflict(int localRevision, int remoteRevision, string localHash, string syncedHash, string remoteHash) =>
        remoteRevision < localRevision || (localRevision > 0 && localHash != syncedHash && localHash != remoteHash);

    IEnumerator Link()
    {
        if (busy || !Menu) yield break;
        // Without the marker, an existing save blocks linking; with none, the active slot is
        // recorded, saved and the marker written so linking can go on.
        if (!InventoryReady)
        {
            if (DradeRaSave.HasAnySave)
            {
                status = "Keep your existing save safe: this device needs its one-time save backup before linking.";
                yield break;
            }
            SyncedPlayerPrefs.SetInt("DradeRa.SaveSlots.Active", DradeRaSave.ActiveSlotIndex);
            SyncedPlayerPrefs.Save();
            File.WriteAllText(FilePath("save-inventory-complete"), "1");
        }
        busy = true;
        // The claim is unauthenticated; the code is trimmed and lower-cased, and the device model
        // is sent as the name.
        yield return Request("POST", "/v1/pair/claim", JsonUtility.ToJson(new Claim { code = pairCode.Trim().ToLowerInvariant(), name = SystemInfo.deviceModel }), false);
        if (response == 201)
        {
            Reply result = JsonUtility.FromJson<Reply>(responseText);
            if (!Guid.TryParse(result.accountId, out _)) throw new InvalidDataException("Invalid account identity.");
            Credentials next = new() { token = result.token, deviceId = result.deviceId, accountId = result.accountId, accountName = result.accountName };
            // The new token goes in as overrideToken because credentials may be null or belong to
            // another player.
            yield return Request("GET", "/v1/save", null, true, next.token);
            if (response != 200) { status = "Link approved, but the download failed. Your current player is unchanged. Try a fresh code when connected."; busy = false; yield break; }
            Reply account = JsonUtility.FromJson<Reply>(responseText);
            // Linking requires the account to already hold a server save (revision 1 or more).
            if (account.accountId != next.accountId || account.revision < 1)
                throw new InvalidDataException("Account identity mismatch.");
            FantasySaveTransfer.Validate(account.package);
            // The player is already known: only the credentials entry is refreshed with the new
            // token and the local files are kept. busy is cleared first because Sync and
            // SwitchPlayer return early while it is set.
            if (profiles.players.Any(p => p.accountId == next.accountId))
            {
                profiles.players = profiles.players.Where(p => p.accountId != next.accountId).Concat(new[] { next }).ToArray();
                if (credentials?.accountId == next.accountId) credentials = next;
                SaveProfiles(); pairCode = ""; busy = false;
                if (credentials == next) yield return Sync();
                else SwitchPlayer(next);
                yield break;
            }
            // For a new player, the downloaded package and its revision and hash are written first
            // so SwitchPlayer finds a local copy and the next Sync sees matching state.
            SyncedPlayerPrefs.WriteAtomic(FilePath("AccountPlayers/" + next.accountId + "-local.json"), JsonUtility.ToJson(account.package));
            SyncedPlayerPrefs.WriteAtomic(FilePath("AccountPlayers/" + next.accountId + "-state.json"), JsonUtility.ToJson(new State { revision = account.revision, hash = Hash(account.package) }));
            profiles.players = profiles.players.Where(p => p.accountId != result.accountId).Concat(new[] { next }).ToArray();
            SaveProfiles(); pairCode = ""; busy = false;
            // SwitchPlayer starts its own sync coroutine after replacing the saves.
            SwitchPlayer(next);
            yield break;
        }
        status = "Could not link. Check the code and connection; codes expire after five minutes.";
        busy = false;
    }

    /// <summary>
    /// Asks the server for a pairing code for another device and shows it through issuedCode; the
    /// button that starts this is disabled while busy.
    /// </summary>
    IEnumerator Pair()
    {
        busy = true;
        yield return Request("POST", "/v1/pair", "{}");
        if (response == 201) { issuedCode = JsonUtility.FromJson<Reply>(responseText).code; status = "One-use code, valid for five minutes. Enter it only on your other device."; }
        else status = "Could not create a linking code.";
        busy = false;
    }

    /// <summary>
    /// Settles a conflict. It fetches the latest server copy, backs up both copies under one
    /// timestamp, optionally loads the server copy, and records the server revision and hash as the
    /// synced state. Sync then compares the current capture with that hash and uploads only if they
    /// differ, so keeping this device's copy pushes it with the server revision as its base.
    /// </summary>
    IEnumerator Choose(bool useCloud)
    {
        if (!Menu || busy) yield break;
        busy = true;
        yield return Request("GET", "/v1/save");
        if (response != 200) { status = "Could not retrieve account progress. Both copies are unchanged."; busy = false; yield break; }
        remote = JsonUtility.FromJson<Reply>(responseText);
        if (remote.accountId != credentials.accountId) throw new InvalidDataException("Account identity mismatch.");
        FantasySaveTransfer.Validate(remote.package);
        string stamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffff"), folder = "CloudSaveBackups/" + credentials.accountId + "/";
        SyncedPlayerPrefs.WriteAtomic(FilePath(folder + "remote-" + stamp + ".json"), JsonUtility.ToJson(remote.package));
        SyncedPlayerPrefs.WriteAtomic(FilePath(folder + "local-" + stamp + ".json"), JsonUtility.ToJson(SyncedPlayerPrefs.Capture()));
        if (useCloud) SyncedPlayerPrefs.ReplaceFromCloud(remote.package);
        state.revision = remote.revision; state.hash = Hash(remote.package); Persist();
        conflict = false; busy = false;
        RefreshMenu();
        // busy is cleared before this so Sync does not return early.
        yield return Sync();
    }

    void OnGUI()
    {
        if (!Menu || DradeRaSave.IsContractTestActive) return;
        // Styles are built lazily because GUI.skin can only be read inside OnGUI.
        accountLabel ??= new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = true };
        accountButton ??= new GUIStyle(GUI.skin.button) { fontSize = 20 };
        accountInput ??= new GUIStyle(GUI.skin.textField) { fontSize = 20 };
        // The layout is sized for a 900-pixel-high screen: 1080 gives 1.2, while 540 gives 0.6,
        // which is clamped to 0.7. Width and height are divided by the scale to get layout units.
        float scale = Mathf.Clamp(Screen.height / 900f, 0.7f, 1.5f);
        Matrix4x4 matrix = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
        float width = Screen.width / scale, height = Screen.height / scale;
        // Collapsed view: a status line and one button above the bottom edge; the matrix is
        // restored before the early return.
        if (!modal)
        {
            string summary = credentials == null ? "Local saves" : credentials.accountName + " · " + (busy ? "Syncing…" : conflict ? "Save choice needed" : "Saved progress");
            GUI.Label(new Rect(width / 2 - 220, height - 114, 440, 30), summary, new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter });
            if (GUI.Button(new Rect(width / 2 - 125, height - 78, 250, 48), "ACCOUNT & SYNC", new GUIStyle(GUI.skin.button) { fontSize = 20 })) modal = true;
            GUI.matrix = matrix;
            return;
        }
        GUI.color = new Color(0.02f, 0.055f, 0.1f, 0.98f);
        GUI.DrawTexture(new Rect(0, 0, width, height), Texture2D.whiteTexture);
        GUI.color = Color.white;
        // A panel up to 620 units wide, centred, with at least 15 units of margin on each side.
        GUILayout.BeginArea(new Rect(Mathf.Max(15, (width - 620) / 2), 30, Mathf.Min(620, width - 30), height - 60), GUI.skin.box);
        scroll = GUILayout.BeginScrollView(scroll);
        GUILayout.Label("ACCOUNT & SAVED PROGRESS", new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold });
        GUILayout.Space(15);
        GUILayout.Label(status, accountLabel);
        GUILayout.Space(15);
        // Account actions are disabled while busy or after a failed recovery; BACK below checks
        // only busy.
        GUI.enabled = !busy && !recoveryFailed;
        if (credentials == null)
        {
            GUILayout.Label("Enter the linking code from your Mac. Its five Haven slots become this device’s starting saves. Your current progress is backed up.", accountLabel);
            pairCode = GUILayout.TextField(pairCode, 32, accountInput, GUILayout.Height(42));
            if (GUILayout.Button("LINK THIS DEVICE", accountButton, GUILayout.Height(48))) StartCoroutine(Guarded(Link()));
        }
        else
        {
            GUILayout.Label("Playing as " + credentials.accountName, accountLabel);
            foreach (Credentials player in profiles.players)
                if (player != credentials && GUILayout.Button("SWITCH TO " + player.accountName.ToUpperInvariant(), accountButton, GUILayout.Height(48))) SwitchPlayer(player);
            if (GUILayout.Button("SYNC NOW", accountButton, GUILayout.Height(48))) StartCoroutine(Guarded(Sync()));
            if (conflict)
            {
                GUILayout.Label("These choices affect all five Haven slots. Backup copies are kept on this device.", accountLabel);
                if (GUILayout.Button("LOAD ACCOUNT COPY", accountButton, GUILayout.Height(48))) StartCoroutine(Guarded(Choose(true)));
                if (GUILayout.Button("USE THIS DEVICE’S COPY", accountButton, GUILayout.Height(48))) StartCoroutine(Guarded(Choose(false)));
            }
            if (credentials.owner && GUILayout.Button("LINK ANOTHER DEVICE", accountButton, GUILayout.Height(48))) StartCoroutine(Guarded(Pair()));
            // Shown in a text field so the code can be selected; the return value is dropped, so
            // edits have no effect.
            if (!string.IsNullOrEmpty(issuedCode)) GUILayout.TextField(issuedCode, accountInput, GUILayout.Height(42));
            GUILayout.Space(12);
            GUILayout.Label("Link another player using their Mac code:", accountLabel);
            pairCode = GUILayout.TextField(pairCode, 32, accountInput, GUILayout.Height(42));
            if (GUILayout.Button("LINK ANOTHER PLAYER", accountButton, GUILayout.Height(48))) StartCoroutine(Guarded(Link()));
        }
        GUI.enabled = !busy;
        GUILayout.Space(15);
        if (GUILayout.Button("BACK", accountButton, GUILayout.Height(48))) modal = false;
        GUI.enabled = true;
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        GUI.matrix = matrix;
    }
}
