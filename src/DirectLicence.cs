using System;

using System.Collections;

using System.IO;

using System.Security.Cryptography;

using System.Text;

using UnityEngine;

using UnityEngine.Networking;



namespace ZalveZo
{

/// <summary>

/// The game's own licence: bought on the web, outside Steam and the Microsoft Store, checked offline, kept on disk.

///

/// HOW IT WORKS, step by step:

///   1. The buyer receives a key of twenty letters and numbers, written as five groups of five.

///   2. They type that key in the game's menu. The game sends it, a hash of this PC's id and the PC's name to the

///      shop, which answers with a licence signed with the shop's private key, kept nowhere near the game.

///   3. The game checks that signature with the shop's public key, which IS in this file, and keeps the licence

///      in licence.json.

///   4. At each start the licence is checked in with the shop. A copy the shop has switched off goes back to the

///      demo from the next start; no answer changes nothing.

/// </summary>

public static class DirectLicence

{

    /// <summary>

    /// The shop's public key, used to check a signature. Signing needs the private key, so these two values can be

    /// written down here. Nothing secret is needed in an app.

    /// </summary>

    const string Modulus  = "zUF/9bozAWdGMZ4ATmBlMj+U23tsdKqHchwHluYrgy15JbrDW1fACwImM/I4nC/VwtA2yxvosVnDpdJSs4mBGKoBmzULGUkC8VOyauMBe3oTqxhxN3uh5QjV8kVSDHpz3KrFSmdldkgooNVDA9kmhwwclhgmdpFupOJY8sSnvXzySu0YrH8CfUWQwWdbJYdHbZLNwRF7RqJX/544BMWvKbXIc2UPaK6YUaBanp4KZJobuS46uu8T/yykvvR8tK103SLR04nWZpldb1d0ykMMFRRjYMia2k5a2ROxQgsnyEY/nn5swNiLTSU626shw7azZbugXjyh+QPiUyTt7ZKqoAYLTG+MdzaO+GmoOrCQd+DzCuaqphajmeMW9YhcNfM6x62FAIY74TMMOScbkFolpnKfhUmiRdgNJgE2/YT0qXihZouZc7C9VijklfWMeVfAgUA2zr2BU6rm4zffshjobIjMJMEd9Xm7iUYvR+dXumakVOvmwUQqHedXc/dujKCt";

    const string Exponent = "AQAB";

    /// <summary>

    /// The shop's message from a check-in that switched this PC off. Kept until the next successful activation.

    /// </summary>

    const string NoticePref = "ZalveZo.LicenceNotice";

    public static string Notice {

        get {

            var s = PlayerPrefs.GetString(NoticePref, "");

            // An empty stored value counts as no notice.
            return s.Length > 0 ? s : null;

        }

        // Saved at once, so a notice set just before a crash is still there at the next start.
        private set { if (value == null) PlayerPrefs.DeleteKey(NoticePref); else PlayerPrefs.SetString(NoticePref, value); PlayerPrefs.Save(); }

    }

    /// <summary>

    /// True once the shop has switched this PC off: a full game for now, but no longer unlocked when the game

    /// next starts.

    /// </summary>

    public static bool EndsAtNextStart { get; private set; }



    /// <summary>The shop's page.</summary>

    public const string BuyUrl = "https://store.example/buy/";



    /// <summary>

    /// Where licence.json is kept instead of the persistent data folder.

    /// </summary>
    public static string FolderOverride;



    /// <summary>

    /// The shop's activation address; the check-in address is the same with "check" for "activate".

    /// "-neonLicenceService" overrides it.

    /// </summary>

    static string ServiceUrl => DevArgs.Value("-neonLicenceService") ?? "https://store.example/api/activate";

    /// <summary>
    /// Replace changes every "activate" in the address, including in an override passed on the
    /// command line.
    /// </summary>
    static string CheckUrl => ServiceUrl.Replace("activate", "check");

    static bool? owned;



    /// <summary>
    /// JsonUtility reads and writes these public fields by name, so the names are the JSON keys the
    /// shop sees.
    /// </summary>
    [System.Serializable]

    public class Licence { public string Device; public string Purchase; public string Issued; public string Signature; }



    /// <summary>Wipes the shop's answer; the next Owned has to read the file again.</summary>

    public static void Forget() { owned = null; PurchaseId = null; EndsAtNextStart = false; }



    /// <summary>

    /// At start: asks the shop whether this licence is still in good standing, so that a copy switched off there

    /// goes back to the demo. A check that fails to run changes nothing.

    ///

    /// A demo does not reach the network: it has nothing to check. Neither does the editor, nor "-neonTestLicence".

    /// </summary>

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]

    static void CheckInAtStart()

    {

        if (Application.isEditor || DevArgs.Has("-neonTestLicence")) return;

        if (Owned) CheckIn(null);

    }



    /// <summary>

    /// Asks the shop whether this PC's licence is still active: true, false, or null when there is no answer.

    /// </summary>

    public static void CheckIn(Action<bool?> done)

    {

        // DontDestroyOnLoad keeps the coroutine alive across scene loads. The object is destroyed
        // before done runs, and done may be null.
        var go = new GameObject("DirectLicence");

        UnityEngine.Object.DontDestroyOnLoad(go);

        go.AddComponent<Runner>().StartCoroutine(Ask(result =>

        {

            UnityEngine.Object.Destroy(go);

            done?.Invoke(result);

        }));

    }



    static IEnumerator Ask(Action<bool?> done)

    {

        Licence l = null;

        // Any read or parse failure counts as no licence, and nothing is sent.
        try { if (File.Exists(FilePath)) l = JsonUtility.FromJson<Licence>(File.ReadAllText(FilePath)); } catch (Exception) { }

        if (l == null || !Valid(l, DeviceId)) { done(null); yield break; }

        // This never overrides a result Owned has already cached. It only fills it in when nothing
        // has been read yet.
        if (owned == null) owned = true;                              // a valid file is enough until the shop says otherwise

        if (PurchaseId == null) PurchaseId = l.Purchase;



        // The licence itself is sent: the shop looks it up and answers whether it is still active.

        using (var r = new UnityWebRequest(CheckUrl, "POST"))

        {

            r.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(l)));

            r.downloadHandler = new DownloadHandlerBuffer();

            r.timeout = 15;

            r.SetRequestHeader("Content-Type", "application/json");

            yield return r.SendWebRequest();



            CheckReply a = null;

            // A reply is parsed only on success. An error page is treated as no answer.
            if (r.result == UnityWebRequest.Result.Success) try { a = JsonUtility.FromJson<CheckReply>(r.downloadHandler.text ?? ""); } catch (Exception) { }



            // No answer either way: a PC that cannot reach the shop is not punished for it.

            if (a == null || !a.Ok) { Debug.Log($"[ZalveZo] licence check-in: no answer ({r.result} {r.responseCode})"); done(null); }

            else if (a.Active) { Debug.Log("[ZalveZo] licence check-in: still on this PC"); done(true); }

            else

            {

                // Switched off: the file goes, so that the next start has nothing to find, and the game

                // falls back to the demo. The shop's note is kept for the menu to show.

                Debug.Log("[ZalveZo] licence check-in: " + a.Reason + " - back to the demo from the next start");

                try { File.Delete(FilePath); } catch (Exception e) { Debug.LogWarning($"[ZalveZo] licence.json not removed: {e.Message}"); }

                // The message is upper-cased to match the menu's other messages.
                Notice = (a.Message ?? "This key is no longer on this PC.").ToUpperInvariant();

                // owned stays true, so this session stays the full game. Only the deleted file
                // makes the next start a demo.
                EndsAtNextStart = true;

                done(false);

            }

        }

    }



    /// <summary>
    /// An empty component, needed only because a static class cannot run coroutines.
    /// </summary>
    class Runner : MonoBehaviour { }



    /// <summary>The in-game shop is offered only outside the Store, QA and Steam builds: those sell from their own pages.</summary>

    public static bool Offered => !Edition.Store && !Edition.QA && !SteamPlatform.Running;

    public static bool Owned {

        // Load runs once. Later calls use the cached result until Forget clears it.
        get { if (owned == null) owned = Load() != null; return owned.Value; }

    }



    /// <summary>The shop's number for the sale behind this copy, once the file has been read.</summary>

    public static string PurchaseId { get; private set; }



    /// <summary>This PC's number, hashed so that it does not say which PC.</summary>

    public static string DeviceId {

        get {

            using (var sha = SHA256.Create())

            {

                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("zalvezo-device-v1\n" + SystemInfo.deviceUniqueIdentifier));

                var sb = new StringBuilder(32);

                // 16 bytes as two hex digits each give a 32-character id. Changing the
                // "zalvezo-device-v1" prefix changes every id, and every existing licence stops
                // naming its PC.
                for (var i = 0; i < 16; i++) sb.Append(hash[i].ToString("x2"));   // the first 16 bytes of the hash

                return sb.ToString();

            }

        }

    }



    /// <summary>
    /// This exact text, with its prefix, field order and newline after each field, is what the shop
    /// signs. Changing any character makes every licence already issued fail Valid.
    /// </summary>
    static string Text(Licence l) => "zalvezo-licence-v1\ndevice=" + l.Device + "\npurchase=" + l.Purchase + "\nissued=" + l.Issued + "\n";



    /// <summary>

    /// True when this is a licence, signed with the shop's private key, that names this PC.

    /// </summary>

    public static bool Valid(Licence l, string device)

    {

        // A null licence, a missing signature or another PC's id is refused before any decoding.
        // Device must equal the id exactly, case included.
        if (l == null || string.IsNullOrEmpty(l.Signature) || l.Device != device) return false;

        try

        {

            using (var rsa = RSA.Create())

            {

                // RSAParameters takes the big-endian bytes that these base64 strings decode to.
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(Modulus), Exponent = Convert.FromBase64String(Exponent) });

                // Any change to Device, Purchase or Issued after signing makes this false. Bad
                // base64 throws and is caught below as false.
                return rsa.VerifyData(Encoding.UTF8.GetBytes(Text(l)), Convert.FromBase64String(l.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            }

        }

        catch (Exception e) { Debug.LogWarning($"[ZalveZo] licence could not be checked: {e.Message}"); return false; }

    }



    static Licence Load()

    {

        if (!File.Exists(FilePath)) return null;

        try

        {

            var l = JsonUtility.FromJson<Licence>(File.ReadAllText(FilePath));

            if (!Valid(l, DeviceId)) { Debug.LogWarning("[ZalveZo] licence.json is not for this PC, or not signed by the shop: demo"); return null; }

            PurchaseId = l.Purchase;

            Debug.Log($"[ZalveZo] full game, bought at store.example ({l.Purchase})");

            return l;

        }

        catch (Exception e) { Debug.LogWarning($"[ZalveZo] licence.json unreadable: {e.Message}"); return null; }

    }

    /// <summary>
    /// licence.json is kept in the persistent data folder unless FolderOverride is set.
    /// </summary>
    static string FilePath => Path.Combine(FolderOverride ?? Application.persistentDataPath, "licence.json");



    // --- Typing a key in ---

    //

    // The key may be typed with dashes and maybe small letters; checking only an exact match would turn

    // buyers away for that reason alone.



    /// <summary>The key as typed, with everything but letters and numbers removed, upper case.</summary>

    public static string Normalise(string typed)

    {

        var sb = new StringBuilder();

        // ch < 128 keeps only ASCII letters and digits, so letters from other scripts and
        // full-width digits are dropped rather than upper-cased.
        foreach (var ch in typed ?? "") if (char.IsLetterOrDigit(ch) && ch < 128) sb.Append(char.ToUpperInvariant(ch));

        return sb.ToString();

    }



    /// <summary>The key as it is written down and shown back: groups of five.</summary>

    public static string Show(string key)

    {

        var n = Normalise(key); var sb = new StringBuilder();

        // A dash goes before every fifth character, never at the end: 20 characters give
        // "ABCDE-12345-FGHIJ-67890".
        for (var i = 0; i < n.Length; i++) { if (i > 0 && i % 5 == 0) sb.Append('-'); sb.Append(n[i]); }

        return sb.ToString();

    }



    /// <param name="key">Twenty letters and numbers, with or without the dashes, in any case.</param>

    /// <param name="done">(ok, message) - message is what to show.</param>

    public static void Activate(string key, Action<bool, string> done)

    {

        var go = new GameObject("DirectLicence");

        UnityEngine.Object.DontDestroyOnLoad(go);

        go.AddComponent<Runner>().StartCoroutine(Send(Normalise(key), (ok, message) => { UnityEngine.Object.Destroy(go); done(ok, message); }));

    }



    [System.Serializable] class Request { public string Key, Device, DeviceName; }

    [System.Serializable] class Reply { public bool Ok; public string Message; public Licence Licence; }

    [System.Serializable] class CheckReply { public bool Ok, Active; public string Reason, Message; }



    static IEnumerator Send(string key, Action<bool, string> done)

    {

        // The length is counted after Normalise, so dashes and spaces don't count towards the 20.
        if (key.Length != 20) { done(false, "A KEY IS 20 LETTERS AND NUMBERS  ·  CHECK IT AGAINST YOUR EMAIL"); yield break; }



        var device = DeviceId;

        var json = JsonUtility.ToJson(new Request { Key = key, Device = device, DeviceName = SystemInfo.deviceName });

        using (var r = new UnityWebRequest(ServiceUrl, "POST"))

        {

            r.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));

            r.downloadHandler = new DownloadHandlerBuffer();

            r.timeout = 20;

            r.SetRequestHeader("Content-Type", "application/json");

            yield return r.SendWebRequest();



            Reply reply = null;

            // The body is read even when the request failed, so a refusal the shop explains with
            // an error status still shows its own message.
            try { reply = JsonUtility.FromJson<Reply>(r.downloadHandler.text ?? ""); } catch (Exception) { }

            if (reply == null || (r.result != UnityWebRequest.Result.Success && string.IsNullOrEmpty(reply.Message))) { Debug.LogWarning($"[ZalveZo] activate: {r.result} {r.responseCode} {r.error}"); done(false, "COULDN'T REACH STORE.EXAMPLE  ·  CHECK THIS PC IS ONLINE, THEN TRY AGAIN"); yield break; }

            // The licence has to name the id taken before the request. A licence for another PC is
            // refused even when the shop says Ok.
            if (!reply.Ok || !Valid(reply.Licence, device)) { Debug.Log($"[ZalveZo] activate refused: {reply.Message}"); done(false, (reply.Message ?? "THE SHOP REFUSED THAT KEY").ToUpperInvariant()); yield break; }



            // Written to a temporary file first, then moved into place.

            try

            {

                var tmp = FilePath + ".tmp";

                File.WriteAllText(tmp, JsonUtility.ToJson(reply.Licence, true));

                // File.Move throws when the destination exists, so the old licence is deleted
                // first.
                if (File.Exists(FilePath)) File.Delete(FilePath);

                File.Move(tmp, FilePath);

            }

            catch (Exception e) { Debug.LogWarning($"[ZalveZo] licence.json not saved: {e.Message}"); done(false, "UNLOCKED, BUT THE LICENCE COULDN'T BE SAVED  ·  " + e.Message.ToUpperInvariant()); yield break; }



            // State changes only after the file is safely in place. A failed save leaves the game
            // as it was.
            owned = true;

            EndsAtNextStart = false;

            Notice = null;

            PurchaseId = reply.Licence.Purchase;

            Debug.Log($"[ZalveZo] activated: full game ({reply.Licence.Purchase})");

            done(true, "FULL GAME UNLOCKED  ·  EVERY TRACK IS OPEN TO QUALIFY FOR");

        }

    }

}

}
