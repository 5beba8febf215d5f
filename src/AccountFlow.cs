/*
 * Keeps a per-profile login token in the macOS keychain and runs an in-client check of the
 * character appearance screen. MacAccountSessionKeychain hashes a profile path into an account
 * name, checks the token's size and UTF-8 encoding, and passes the bytes to an IStore. The default
 * NativeStore reaches the Security and CoreFoundation frameworks through P/Invoke and stores each
 * token as a generic-password item. AppearanceUiProbe runs only in debug, non-batch builds that
 * are given an output-directory argument. It drives the character panel through a scripted
 * sequence, saves screenshots and a JSON report to that directory, and then quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace LabScavs
{
    public static class MacAccountSessionKeychain
    {
        /// <summary>
        /// Storage seam keyed by the hashed account string. Read returns null when nothing is
        /// stored, and Load turns that null into an empty string. A test double can stand in for
        /// the keychain here.
        /// </summary>
        public interface IStore
        {
            byte[] Read(string account);
            void Write(string account, byte[] token);
            void Delete(string account);
        }

        /// <summary>
        /// Keychain backend. Each operation builds its own CoreFoundation query and releases every
        /// object it created, including on exception paths.
        /// </summary>
        private sealed class NativeStore : IStore
        {
            private const string Sec = "/System/Library/Frameworks/Security.framework/Security";
            private const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
            /// <summary>
            /// Framework handles opened lazily by Symbol and cached for the process, so every
            /// NativeStore instance shares them.
            /// </summary>
            private static IntPtr security;
            private static IntPtr foundation;
            [System.Runtime.InteropServices.DllImport("/usr/lib/libSystem.B.dylib")] private static extern IntPtr dlopen(string path, int flags);
            [System.Runtime.InteropServices.DllImport("/usr/lib/libSystem.B.dylib")] private static extern IntPtr dlsym(IntPtr handle, string symbol);
            [System.Runtime.InteropServices.DllImport(CF)] private static extern IntPtr CFStringCreateWithCString(IntPtr allocator, string text, uint encoding);
            [System.Runtime.InteropServices.DllImport(CF)] private static extern IntPtr CFDictionaryCreateMutable(IntPtr allocator, IntPtr capacity, IntPtr keyCallbacks, IntPtr valueCallbacks);
            [System.Runtime.InteropServices.DllImport(CF)] private static extern void CFDictionarySetValue(IntPtr dictionary, IntPtr key, IntPtr value);
            [System.Runtime.InteropServices.DllImport(CF)] private static extern IntPtr CFDataCreate(IntPtr allocator, byte[] bytes, IntPtr count);
            [System.Runtime.InteropServices.DllImport(CF)] private static extern IntPtr CFDataGetLength(IntPtr data);
            [System.Runtime.InteropServices.DllImport(CF)] private static extern IntPtr CFDataGetBytePtr(IntPtr data);
            [System.Runtime.InteropServices.DllImport(CF)] private static extern void CFRelease(IntPtr value);
            [System.Runtime.InteropServices.DllImport(Sec)] private static extern int SecItemCopyMatching(IntPtr query, out IntPtr result);
            [System.Runtime.InteropServices.DllImport(Sec)] private static extern int SecItemAdd(IntPtr attributes, IntPtr result);
            [System.Runtime.InteropServices.DllImport(Sec)] private static extern int SecItemUpdate(IntPtr query, IntPtr attributes);
            [System.Runtime.InteropServices.DllImport(Sec)] private static extern int SecItemDelete(IntPtr query);

            /// <summary>
            /// Looks up an exported framework symbol. The core flag selects the CoreFoundation
            /// handle instead of the Security handle. With pointer true, the pointer stored at the
            /// symbol is read, for exported constants such as kSecClass whose value is a CF object.
            /// With pointer false, the symbol's own address is returned, which the dictionary
            /// callback structures need. A missing symbol throws IOException rather than passing a
            /// zero pointer on.
            /// </summary>
            private static IntPtr Symbol(string name, bool core = false, bool pointer = true)
            {
                if (security == IntPtr.Zero) security = dlopen(Sec, 1);
                if (foundation == IntPtr.Zero) foundation = dlopen(CF, 1);
                var symbol = dlsym(core ? foundation : security, name);
                if (symbol == IntPtr.Zero) throw new IOException("系统钥匙串接口不可用。");
                return pointer ? System.Runtime.InteropServices.Marshal.ReadIntPtr(symbol) : symbol;
            }

            /// <summary>
            /// Mutable dictionary with CFType callbacks. These make the dictionary retain its keys
            /// and values, so callers may release their own references after inserting them.
            /// </summary>
            private static IntPtr Dictionary() => CFDictionaryCreateMutable(IntPtr.Zero, IntPtr.Zero, Symbol("kCFTypeDictionaryKeyCallBacks", true, false), Symbol("kCFTypeDictionaryValueCallBacks", true, false));
            /// <summary>
            /// Builds the item-matching query: generic-password class, the shared Service name, and
            /// the hashed account. The caller owns the returned dictionary and must CFRelease it.
            /// </summary>
            private static IntPtr Query(string account)
            {
                var query = Dictionary();
                var service = IntPtr.Zero;
                var name = IntPtr.Zero;
                try
                {
                    // Both strings are created with the same encoding constant. They are released
                    // in the finally block whether or not the query succeeds, because the
                    // dictionary holds its own retains.
                    service = CFStringCreateWithCString(IntPtr.Zero, MacAccountSessionKeychain.Service, 0x08000100);
                    name = CFStringCreateWithCString(IntPtr.Zero, account, 0x08000100);
                    if (query == IntPtr.Zero || service == IntPtr.Zero || name == IntPtr.Zero) throw new IOException("钥匙串查询无法创建。");
                    CFDictionarySetValue(query, Symbol("kSecClass"), Symbol("kSecClassGenericPassword"));
                    CFDictionarySetValue(query, Symbol("kSecAttrService"), service);
                    CFDictionarySetValue(query, Symbol("kSecAttrAccount"), name);
                    return query;
                }
                catch { if (query != IntPtr.Zero) CFRelease(query); throw; }
                finally { if (service != IntPtr.Zero) CFRelease(service); if (name != IntPtr.Zero) CFRelease(name); }
            }

            /// <summary>
            /// Any nonzero status, whether from add, update, copy or delete, becomes an IOException
            /// that carries the numeric code.
            /// </summary>
            private static void Check(int status)
            {
                if (status != 0) throw new IOException("钥匙串登录凭据未保存或无法读取，请解锁钥匙串后重新登录。错误码：" + status);
            }

            /// <summary>
            /// Asks for the data of a single matching item. The no-item status yields null instead
            /// of an error. Any other failure, a missing result, or a length outside 1 to 16384
            /// bytes throws. The CFData result and the query are both released in finally.
            /// </summary>
            public byte[] Read(string account)
            {
                var query = Query(account);
                var result = IntPtr.Zero;
                try
                {
                    CFDictionarySetValue(query, Symbol("kSecReturnData"), Symbol("kCFBooleanTrue", true));
                    CFDictionarySetValue(query, Symbol("kSecMatchLimit"), Symbol("kSecMatchLimitOne"));
                    var status = SecItemCopyMatching(query, out result);
                    if (status == -25300) return null;
                    Check(status);
                    if (result == IntPtr.Zero) throw new IOException("钥匙串未返回完整凭据。");
                    var length = CFDataGetLength(result).ToInt64();
                    if (length <= 0 || length > 16384) throw new IOException("钥匙串凭据长度无效。");
                    var bytes = new byte[length];
                    // Copies the bytes out of the CFData before the finally block releases it. The
                    // native pointer is invalid after that release.
                    System.Runtime.InteropServices.Marshal.Copy(CFDataGetBytePtr(result), bytes, 0, bytes.Length);
                    return bytes;
                }
                finally { if (result != IntPtr.Zero) CFRelease(result); CFRelease(query); }
            }

            /// <summary>
            /// Tries to add the item first. If the add returns the duplicate status, the code
            /// updates the existing item instead, so calling Write twice for the same account
            /// replaces the token. The token must be non-null, because its Length is read before
            /// the try block.
            /// </summary>
            public void Write(string account, byte[] token)
            {
                var query = Query(account);
                var value = CFDataCreate(IntPtr.Zero, token, new IntPtr(token.Length));
                var replacement = IntPtr.Zero;
                try
                {
                    if (value == IntPtr.Zero) throw new IOException("钥匙串凭据无法创建。");
                    CFDictionarySetValue(query, Symbol("kSecValueData"), value);
                    var status = SecItemAdd(query, IntPtr.Zero);
                    if (status == -25299)
                    {
                        // The add query also carries the value data, so a fresh match-only query
                        // is built for the update. Setting query to zero before calling Query
                        // again stops the finally block from releasing the old dictionary a second
                        // time if the rebuild throws.
                        CFRelease(query);
                        query = IntPtr.Zero;
                        query = Query(account);
                        replacement = Dictionary();
                        if (replacement == IntPtr.Zero) throw new IOException("钥匙串更新无法创建。");
                        CFDictionarySetValue(replacement, Symbol("kSecValueData"), value);
                        status = SecItemUpdate(query, replacement);
                    }
                    Check(status);
                }
                finally
                {
                    if (replacement != IntPtr.Zero) CFRelease(replacement);
                    if (value != IntPtr.Zero) CFRelease(value);
                    if (query != IntPtr.Zero) CFRelease(query);
                }
            }

            /// <summary>
            /// Deleting an account that has no item is treated as success. Any other failure status
            /// throws.
            /// </summary>
            public void Delete(string account)
            {
                var query = Query(account);
                try
                {
                    var status = SecItemDelete(query);
                    if (status != -25300) Check(status);
                }
                finally { CFRelease(query); }
            }
        }

        /// <summary>
        /// Service attribute shared by every stored token. Different profiles are told apart only
        /// by the hashed account name.
        /// </summary>
        public const string Service = "com.labscavs.account.session.v1";

        /// <summary>
        /// Turns a profile path into a fixed 64-character lowercase hex SHA-256 string. The path is
        /// first made absolute and Unicode-normalized to form C. As a result, a relative path and
        /// its absolute equivalent map to the same keychain entry. Composed and decomposed
        /// spellings of the same name do too.
        /// </summary>
        public static string Scope(string path)
        {
            using var hash = System.Security.Cryptography.SHA256.Create();
            return BitConverter.ToString(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(path).Normalize(System.Text.NormalizationForm.FormC)))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Returns an empty string when the store has no entry. The length bound is checked again
        /// here because an injected store may not enforce it. The strict decoder throws on
        /// malformed UTF-8, and that error is rethrown as IOException. The raw byte buffer is
        /// zeroed on every exit path.
        /// </summary>
        public static string Load(string path, IStore store)
        {
            var bytes = store.Read(Scope(path));
            if (bytes == null) return "";
            try
            {
                if (bytes.Length == 0 || bytes.Length > 16384) throw new IOException("钥匙串登录凭据无效。");
                return new System.Text.UTF8Encoding(false, true).GetString(bytes);
            }
            catch (System.Text.DecoderFallbackException) { throw new IOException("钥匙串登录凭据编码无效，请重新登录。"); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        /// <summary>
        /// A null token becomes an empty string, so null and empty both fail the 1 to 16384 byte
        /// check before anything is written. That limit matches the one Read applies, so any token
        /// that saves can also be read back. The encoded bytes are cleared afterwards.
        /// </summary>
        public static void Save(string path, string token, IStore store)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(token ?? "");
            try { if (bytes.Length == 0 || bytes.Length > 16384) throw new IOException("登录凭据无效。"); store.Write(Scope(path), bytes); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        public static void Clear(string path, IStore store) => store.Delete(Scope(path));
        /// <summary>
        /// Convenience overloads create a new NativeStore for each call. That costs little because
        /// the framework handles are cached in static fields.
        /// </summary>
        public static string Load(string path) => Load(path, new NativeStore());
        public static void Save(string path, string token) => Save(path, token, new NativeStore());
        public static void Clear(string path) => Clear(path, new NativeStore());
    }

    public sealed class AppearanceUiProbe : MonoBehaviour
    {
        /// <summary>
        /// The probe argument's value is also the output directory, so an empty value leaves the
        /// probe disabled.
        /// </summary>
        public static bool Enabled => Debug.isDebugBuild && !Application.isBatchMode && !string.IsNullOrEmpty(TrainingSession.Argument("-labscavs-appearance-ui-probe"));

        private void Check(bool condition, string message)
        {
            if (condition) checks.Add(message); else failures.Add(message);
        }
        /// <summary>
        /// Runs after the first scene loads and adds the probe object only when Enabled is true.
        /// Start then runs as a coroutine on that object.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            if (Enabled) new GameObject("Appearance UI verification").AddComponent<AppearanceUiProbe>();
        }

        /// <summary>
        /// Each failed check is recorded and the sequence carries on, so the report lists every
        /// result. Fixed waits give the UI and renderer time to settle before each step and before
        /// each screenshot.
        /// </summary>
        private IEnumerator Start()
        {
            var output = TrainingSession.Argument("-labscavs-appearance-ui-probe");
            Directory.CreateDirectory(output);
            yield return new WaitForSeconds(0.8f);
            AccountClient.Instance?.EnterOffline();
            var panel = FindFirstObjectByType<RoomScreen>().CharacterPanel;
            // Serialized snapshot of the profile before any edits. Later, after Back, the current
            // profile is compared against it to confirm the draft was discarded.
            var original = CharacterStore.Current.Copy();
            var originalJson = JsonUtility.ToJson(original);
            panel.Open();
            panel.OpenAppearanceForVerification();
            yield return new WaitForEndOfFrame();
            Check(Resources.Load<GameObject>("Stylized/Prefabs/Character"), "Accepted character resource is packaged");
            // The preview is a private field of the panel, read through reflection. A rename of
            // that field makes GetField return null and fails here.
            var preview = (CharacterPreview)typeof(CharacterSetupPanel).GetField("preview", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(panel);
            Check(preview.Texture, "Character preview has a real render target");
            var actor = FindFirstObjectByType<StylizedCharacter>();
            Check(actor && actor.Ready, "Accepted character and its animation component are instantiated");
            var combatBefore = JsonUtility.ToJson(CharacterRules.Calculate(panel.Draft, CharacterBalance.Current));
            Check(panel.ApplyAppearancePreset(1), "Appearance preset control is available");
            Check(CharacterAppearance.Ensure(panel.Draft).colors.Length == CharacterAppearance.PartLabels.Length, "Preset covers eight cosmetic regions");
            for (var part = 0; part < CharacterAppearance.PartLabels.Length; part++)
            {
                panel.SelectAppearancePart(part);
                var colors = CharacterAppearance.PresetColorsForPart(part);
                // Picks a non-zero preset index, because index 0 means the original texture. The
                // formula needs at least two colours per part. For example, with 5 colours, part 0
                // picks index 1, part 3 picks index 4, and part 4 wraps back to index 1.
                var index = 1 + part % (colors.Length - 1);
                var shade = colors[index];
                Check(panel.SetAppearancePresetColor(part, index), "Region preset color control applies: " + CharacterAppearance.PartLabels[part]);
                Check(CharacterAppearance.Ensure(panel.Draft).colors[part] == ColorUtility.ToHtmlStringRGB(shade), "Region color is retained: " + CharacterAppearance.PartLabels[part]);
                // Choosing index 0 must clear the stored colour for that part. The colour is then
                // reapplied so that the following screenshot shows a tint on every region.
                Check(panel.SetAppearancePresetColor(part, 0) && !CharacterAppearance.Ensure(panel.Draft).HasColor(part), "Original part choice restores its texture: " + CharacterAppearance.PartLabels[part]);
                Check(panel.SetAppearancePresetColor(part, index), "Region preset color is reapplied: " + CharacterAppearance.PartLabels[part]);
            }
            Check(combatBefore == JsonUtility.ToJson(CharacterRules.Calculate(panel.Draft, CharacterBalance.Current)), "Cosmetic controls do not change derived combat values");
            var yaw = preview.Yaw;
            preview.Rotate(30);
            // Mathf.Repeat wraps the expected angle into the range 0 to 360. For example, a yaw of
            // 350 rotated by 30 is expected to read 20.
            Check(Mathf.Approximately(preview.Yaw, Mathf.Repeat(yaw + 30, 360)), "Preview rotates independently from the character profile");
            yield return new WaitForSeconds(0.3f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(output, "appearance-colors.png"));
            yield return new WaitForSeconds(0.3f);
            panel.Back();
            Check(JsonUtility.ToJson(CharacterStore.Current) == originalJson, "Back discards cosmetic draft changes");

            panel.Open();
            panel.OpenAppearanceForVerification();
            panel.ApplyAppearancePreset(2);
            // The appearance key of preset 2 is recorded before saving. It is then compared after
            // the profile is reloaded from disk and again after the page is reopened.
            var savedKey = CharacterAppearance.Ensure(panel.Draft).Key;
            Check(panel.Save(), "Save commits the cosmetic draft");
            Check(CharacterAppearance.Ensure(CharacterStore.Load(CharacterStore.ProfilePath)).Key == savedKey, "Saved colors survive disk reload");
            panel.Open();
            panel.OpenAppearanceForVerification();
            Check(CharacterAppearance.Ensure(panel.Draft).Key == savedKey, "Reopening the appearance page retains saved colors");
            yield return new WaitForSeconds(0.3f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(output, "appearance-saved.png"));
            yield return new WaitForSeconds(0.3f);
            // Starts true only if the actor exists. Each material on each skinned renderer must
            // then be non-null and have a _BaseMap texture, or the result turns false.
            var textured = actor != null;
            if (actor)
                foreach (var renderer in actor.GetComponentsInChildren<SkinnedMeshRenderer>())
                    foreach (var material in renderer.sharedMaterials) textured &= material && material.HasProperty("_BaseMap") && material.GetTexture("_BaseMap");
            Check(textured, "Character body materials retain the accepted painted texture");

            var camera = GameObject.Find("Preview camera").GetComponent<Camera>();
            var fits = actor != null;
            // Skins each vertex on the CPU. Each bone's current localToWorld matrix is multiplied
            // by its bind pose, and up to four weighted transforms are summed. Every resulting
            // point must project in front of the preview camera and inside the viewport's 0 to 1
            // range. A missing or unreadable mesh counts as not fitting.
            if (actor) foreach (var bodyRenderer in actor.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                var mesh = bodyRenderer.sharedMesh;
                if (!mesh || !mesh.isReadable) { fits = false; continue; }
                var vertices = mesh.vertices; var weights = mesh.boneWeights; var bind = mesh.bindposes; var bones = bodyRenderer.bones;
                var pose = new Matrix4x4[bones.Length];
                for (var index = 0; index < bones.Length; index++) pose[index] = bones[index].localToWorldMatrix * bind[index];
                for (var index = 0; index < vertices.Length; index++)
                {
                    var weight = weights[index]; var point = vertices[index];
                    var world = pose[weight.boneIndex0].MultiplyPoint3x4(point) * weight.weight0 + pose[weight.boneIndex1].MultiplyPoint3x4(point) * weight.weight1 + pose[weight.boneIndex2].MultiplyPoint3x4(point) * weight.weight2 + pose[weight.boneIndex3].MultiplyPoint3x4(point) * weight.weight3;
                    var view = camera.WorldToViewportPoint(world);
                    fits &= view.z > 0 && view.x >= 0 && view.x <= 1 && view.y >= 0 && view.y <= 1;
                }
            }
            Check(fits, "The whole animated character fits inside its preview camera");
            Check(panel.ApplyAppearancePreset(0), "Original appearance can be restored");
            // Preset 0 must leave every part's colour string empty. An empty string means no tint
            // over the base texture.
            Check(Array.TrueForAll(CharacterAppearance.Ensure(panel.Draft).colors, string.IsNullOrEmpty), "Restoring original colors uses the accepted texture without tint");
            yield return new WaitForSeconds(0.3f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(output, "appearance-original.png"));
            yield return new WaitForSeconds(0.3f);
            panel.Back();
            // The report passes only when no check failed. It is written before the final wait and
            // the Quit call, so an outside runner can read result.json.
            File.WriteAllText(Path.Combine(output, "result.json"), JsonUtility.ToJson(new Report
            {
                passed = failures.Count == 0, checks = checks.ToArray(), failures = failures.ToArray(),
                method = "Actual graphical client with isolated profile; appearance control handlers and render captures, not physical mouse input",
            }, true));
            yield return new WaitForSeconds(0.4f);
            Application.Quit();
        }

        /// <summary>
        /// Check appends to these lists throughout Start. Both are serialized into the report at
        /// the end.
        /// </summary>
        private readonly List<string> checks = new List<string>();
        private readonly List<string> failures = new List<string>();
        [Serializable] private sealed class Report { public bool passed; public string[] checks; public string[] failures; public string method; }
    }
}
