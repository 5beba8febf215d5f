/*
 * Keeps the game's single account session. It loads settings and a saved session token, talks to
 * the account service through AccountHttp, and holds the latest account snapshot that Profile and
 * Ticket expose while online. Coroutine requests poll a background task each frame and share one
 * Busy flag, so only one of them runs at a time. Refresh, Save, PrepareAdmission and Logout
 * instead block the calling thread. After each account fetch, any local sync file is sent to the
 * server for checking, and Persist writes back the sync file the server returns. The Draw methods
 * use Unity's immediate-mode GUI, so they only work when called during an OnGUI pass.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace LabScavs
{
    public sealed class AccountClient : MonoBehaviour
    {
        /// <summary>
        /// Session token sent as the bearer credential. Empty means there is no session; a 401 in
        /// Error, a successful Logout or an unparseable response resets it.
        /// </summary>
        private string token = "";
        private string username = "";
        private string password = "";
        private string confirmation = "";
        private string notice = "";
        /// <summary>
        /// Battle ticket from the last successful PrepareAdmission. Offline mode and logout clear
        /// it, and Ticket only exposes it while online.
        /// </summary>
        private string pendingTicket = "";
        /// <summary>
        /// Text that DrawSyncWarning shows. Only Persist sets it, when the server reports a
        /// tampered sync file, and logout clears it.
        /// </summary>
        private string syncWarning = "";
        /// <summary>
        /// Switches DrawLogin to the register form, which adds the confirmation field and uses the
        /// register route.
        /// </summary>
        private bool register;

        public static AccountClient Instance { get; private set; }
        /// <summary>
        /// Unity's overloaded bool check makes a destroyed instance count as absent, so Online is
        /// then false.
        /// </summary>
        public static bool Online => Instance && !Instance.UseOffline;
        public static CharacterProfile Profile => Online ? Instance.Snapshot?.character : null;
        public AccountSnapshot Snapshot { get; private set; }
        public AccountSettings Settings { get; private set; }
        public bool UseOffline { get; private set; }
        public bool Busy { get; private set; }
        /// <summary>
        /// Needs both a snapshot and a token, so a token restored from disk does not count as
        /// logged in until the first fetch succeeds.
        /// </summary>
        public bool LoggedIn => Snapshot != null && !string.IsNullOrEmpty(token);
        public string Notice => notice;
        /// <summary>
        /// Sticky flag. Persist only ORs it on; dismissing the warning or logging out clears it.
        /// </summary>
        public bool SyncTampered { get; private set; }
        private string SessionPath => Path.Combine(
            Path.GetDirectoryName(CharacterStore.ProfilePath), "Online", "session.bin");

        public static string Ticket => Online ? Instance.pendingTicket : "";

        /// <summary>
        /// Uses the JSON file under streaming assets when it exists, otherwise defaults. A
        /// command-line account URL then overrides it, turning accounts on and taking the battle
        /// URL from a second argument or a built-in default.
        /// </summary>
        public static AccountSettings ReadSettings()
        {
            string path = Path.Combine(Application.streamingAssetsPath,
                "Accounts/client.json");
            AccountSettings settings = File.Exists(path)
                ? JsonUtility.FromJson<AccountSettings>(File.ReadAllText(path))
                : new AccountSettings();
            string api = TrainingSession.Argument("-labscavs-account-url");
            if (!string.IsNullOrEmpty(api))
            {
                settings.enabled = true;
                settings.apiUrl = api;
                settings.battleUrl = TrainingSession.Argument(
                    "-labscavs-account-battle-url") ?? "ws://127.0.0.1:18801/";
            }
            return settings;
        }

        public void Initialize(AccountSettings settings)
        {
            Instance = this;
            Settings = settings;
            // Endpoint throws IOException for an unusable URL. Nothing here catches it, so a bad
            // URL stops initialization before the session file is read.
            settings.apiUrl = AccountHttp.Endpoint(settings.apiUrl);
            // An unreadable session file only sets a notice. The token stays empty and the login
            // form is shown.
            try { token = AccountSessionFile.Load(SessionPath); }
            catch (IOException) { notice = "登录凭据无法恢复，请重新登录。"; }
            // LoggedIn stays false until this fetch succeeds.
            if (!string.IsNullOrEmpty(token)) StartCoroutine(Request("/api/account", null, false));
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Turns a failure into a message for the player. A 401 also drops the token, snapshot and
        /// saved session, which sends the player back to login. Other service errors use the
        /// message field of the JSON error body, or a generic text when that is missing or
        /// unparseable. Failures without a service reply, such as timeouts, get the connection
        /// message.
        /// </summary>
        private string Error(Exception ex)
        {
            if (ex is AccountRequestException failure)
            {
                if (failure.Status == 401)
                {
                    token = "";
                    Snapshot = null;
                    try { AccountSessionFile.Clear(SessionPath); }
                    catch (IOException) { }
                }
                try { return JsonUtility.FromJson<AccountFailure>(failure.Response).message ?? "账号操作失败。"; }
                catch { return "账号操作失败。"; }
            }
            return "无法连接账号服务，请稍后重试；账号资产保留。";
        }

        /// <summary>
        /// Coroutine shared by login, register and account fetches. It returns at once while
        /// another request runs, so a second call is dropped rather than queued.
        /// </summary>
        private IEnumerator Request(string route, object body,
            bool anonymous)
        {
            if (Busy) yield break;
            Busy = true;
            notice = "正在连接账号服务…";
            // Login and register pass anonymous=true, so they go out without the stored token.
            Task<string> task = AccountHttp.Send(Settings.apiUrl, route,
                anonymous ? "" : token, body == null ? null : JsonUtility.ToJson(body));
            while (!task.IsCompleted) yield return null;
            // The base exception is unwrapped from the task's AggregateException so Error can
            // recognise an AccountRequestException.
            if (task.IsFaulted)
            {
                notice = Error(task.Exception.GetBaseException());
                Busy = false;
                yield break;
            }
            AccountResponse response = null;
            try
            {
                response = JsonUtility.FromJson<AccountResponse>(task.Result);
                // Only login and register replies carry a new token, which is saved to disk at
                // once; plain fetches keep the current one.
                if (!string.IsNullOrEmpty(response.sessionToken))
                {
                    token = response.sessionToken;
                    AccountSessionFile.Save(SessionPath, token);
                }
                Snapshot = response.account;
                UseOffline = false;
                // The typed passwords are wiped once a reply parses, so the form comes back empty.
                password = "";
                confirmation = "";
            }
            catch (Exception)
            {
                // Any parse or session-save failure discards the session in memory, which makes
                // LoggedIn false.
                token = "";
                Snapshot = null;
                notice = "账号资料或本机登录凭据不可用，请重新登录。";
            }
            if (Snapshot != null)
            {
                // The sync file path is keyed by account id. If the file has content, the server's
                // verified reply replaces the snapshot.
                string path = AccountSyncFile.PathFor(CharacterStore.ProfilePath, Snapshot.id);
                string sync = AccountSyncFile.Read(path);
                if (!string.IsNullOrEmpty(sync))
                {
                    Task<string> verify = AccountHttp.Send(Settings.apiUrl,
                        "/api/account/sync", token,
                        JsonUtility.ToJson(new AccountSyncRequest { syncFile = sync }));
                    while (!verify.IsCompleted) yield return null;
                    if (verify.IsFaulted)
                    {
                        notice = Error(verify.Exception.GetBaseException());
                        Busy = false;
                        yield break;
                    }
                    try
                    {
                        response = JsonUtility.FromJson<AccountResponse>(verify.Result);
                        Snapshot = response.account;
                    }
                    catch (Exception)
                    {
                        // An unreadable verification reply stops here, before Persist, so the
                        // existing local sync file is not overwritten.
                        notice = "同步校验未完成，原同步文件已保留。";
                        Busy = false;
                        yield break;
                    }
                }
                // Persists the verified reply when a sync file existed, otherwise the plain
                // account reply.
                Persist(response, path);
            }
            Busy = false;
        }

        /// <summary>
        /// Writes the server's sync file (to path when given, else to the path derived from the
        /// account id) and chooses the notice. Once SyncTampered is set, later clean replies no
        /// longer replace the notice, so the tamper message stays until it is dismissed.
        /// </summary>
        private void Persist(AccountResponse response, string path = null)
        {
            SyncTampered |= response.tampered;
            try
            {
                AccountSyncFile.Write(path ?? AccountSyncFile.PathFor(
                    CharacterStore.ProfilePath, response.account.id), response.syncFile,
                    response.tampered);
                if (response.tampered)
                {
                    notice = syncWarning =
                        "检测到擅自修改的同步文件，已恢复服务器数据；异常文件已保留。";
                }
                else if (!SyncTampered)
                {
                    notice = "已从服务器恢复账号资产。";
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                notice = "账号资产已从服务器恢复；本地同步文件暂时无法写入，原文件保留。";
                if (response.tampered)
                    syncWarning = "检测到擅自修改的同步文件；已读取服务器资产，本地文件暂时无法恢复，异常文件保留。";
            }
        }

        /// <summary>
        /// Background refresh that does nothing while logged out or busy.
        /// </summary>
        public void RefreshSoon()
        {
            if (LoggedIn && !Busy) StartCoroutine(Request("/api/account", null, false));
        }

        /// <summary>
        /// completed receives the shop reply, an error text and an uncertain flag. The guard
        /// reports failure at once with uncertain false because nothing was sent.
        /// </summary>
        public void ShopRequest(string route, object body,
            Action<AccountShopResponse, string, bool> completed)
        {
            if (!LoggedIn || UseOffline || Busy)
            {
                completed(null, "请先登录账号并等待当前操作完成。", false);
                return;
            }
            StartCoroutine(RequestShop(route, body, completed));
        }

        private IEnumerator RequestShop(string route, object body,
            Action<AccountShopResponse, string, bool> completed)
        {
            Busy = true;
            Task<string> task = AccountHttp.Send(Settings.apiUrl, route, token,
                body == null ? null : JsonUtility.ToJson(body));
            while (!task.IsCompleted) yield return null;
            // Busy clears as soon as the HTTP task ends, before parsing, so completed is free to
            // start another request.
            Busy = false;
            if (task.IsFaulted)
            {
                Exception ex = task.Exception.GetBaseException();
                // uncertain is false only for a 4xx reply, where the server answered and refused.
                // Timeouts, transport errors and 5xx replies leave open whether the operation was
                // applied.
                bool uncertain = !(ex is AccountRequestException failure &&
                    failure.Status >= 400 && failure.Status < 500);
                completed(null, Error(ex), uncertain);
                yield break;
            }
            AccountShopResponse response;
            try
            {
                response = JsonUtility.FromJson<AccountShopResponse>(task.Result);
                // A reply without account or shop goes to the catch below and is reported as
                // uncertain.
                if (response.account == null || response.shop == null)
                    throw new IOException();
                Snapshot = response.account;
                // Shop replies carry the same sync fields, so they are persisted like an account
                // fetch.
                Persist(new AccountResponse { account = response.account,
                    syncFile = response.syncFile, tampered = response.tampered });
            }
            catch (Exception)
            {
                completed(null, "商店响应未完整读取，请重试原操作。", true);
                yield break;
            }
            completed(response, "", false);
        }

        /// <summary>
        /// Blocking form of the fetch plus sync check. Each Call waits on the calling thread for
        /// the HTTP reply. It ignores Busy and keeps the token. Any failure, including a reply
        /// without an account, becomes both the returned error and the notice.
        /// </summary>
        public bool Refresh(out string error)
        {
            error = "";
            try
            {
                AccountResponse response = AccountHttp.Call<AccountResponse>(
                    Settings.apiUrl, "/api/account", token);
                string path = AccountSyncFile.PathFor(CharacterStore.ProfilePath, response.account.id);
                string sync = AccountSyncFile.Read(path);
                if (!string.IsNullOrEmpty(sync))
                {
                    response = AccountHttp.Call<AccountResponse>(Settings.apiUrl,
                        "/api/account/sync", token,
                        new AccountSyncRequest { syncFile = sync });
                }
                Snapshot = response.account;
                Persist(response, path);
                return true;
            }
            catch (Exception ex)
            {
                error = notice = Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Sends the edited character fields with the snapshot's revision and adopts the account
        /// that comes back.
        /// </summary>
        public bool Save(CharacterProfile profile, out string error)
        {
            error = "";
            if (!LoggedIn)
            {
                error = "请先登录账号。";
                return false;
            }
            try
            {
                AccountEdit edit = new AccountEdit {
                    revision = Snapshot.revision, name = profile.name,
                    attributes = profile.attributes,
                    weaponInstance = profile.weaponInstance,
                    armorInstance = profile.armorInstance,
                    accessoryInstance = profile.accessoryInstance,
                    appearance = profile.appearance };
                AccountResponse response = AccountHttp.Call<AccountResponse>(
                    Settings.apiUrl, "/api/character", token, edit);
                Snapshot = response.account;
                Persist(response);
                return true;
            }
            catch (Exception ex)
            {
                error = notice = Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Offline play needs no ticket and succeeds at once. Online, it first refreshes and
        /// verifies the account, then asks for a battle ticket tagged with the local balance
        /// fingerprint. On failure pendingTicket keeps its previous value.
        /// </summary>
        public bool PrepareAdmission(out string error)
        {
            error = "";
            if (!Online) return true;
            if (!LoggedIn) { error = "请先登录账号。"; return false; }
            if (!Refresh(out error)) return false;
            try
            {
                pendingTicket = AccountHttp.Call<AccountTicket>(Settings.apiUrl,
                    "/api/battle/ticket", token,
                    new AccountTicketRequest {
                        compatibility = CharacterBalance.Fingerprint }).ticket;
                return true;
            }
            catch (Exception ex)
            {
                error = notice = Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Token and snapshot are kept, so ReturnOnline can resume with the saved token.
        /// </summary>
        public void EnterOffline()
        {
            UseOffline = true;
            pendingTicket = "";
            notice = "离线本地收益保留在本机；预授权远征验证尚未开放。";
        }

        public void ReturnOnline()
        {
            UseOffline = false;
            // Clearing the snapshot shows the login form until the fetch finishes, or until the
            // player logs in when there is no token.
            Snapshot = null;
            if (!string.IsNullOrEmpty(token)) StartCoroutine(Request("/api/account", null, false));
        }

        /// <summary>
        /// Local state is cleared only after the server acknowledges. On other failures the player
        /// stays logged in, except that a 401 makes Error clear the session.
        /// </summary>
        public void Logout()
        {
            try
            {
                AccountHttp.Call<AccountFailure>(Settings.apiUrl, "/api/auth/logout",
                    token, new AccountFailure());
                AccountSessionFile.Clear(SessionPath);
                token = "";
                Snapshot = null;
                pendingTicket = "";
                SyncTampered = false;
                syncWarning = "";
                notice = "已退出账号。";
            }
            catch (Exception ex) { notice = Error(ex); }
        }

        /// <summary>
        /// Returns true when it drew the full-screen login form. It draws nothing while offline,
        /// while logged in, or while the NetworkManager on this object is listening.
        /// </summary>
        public bool DrawLogin()
        {
            if (UseOffline || LoggedIn || GetComponent<NetworkManager>().IsListening)
                return false;
            UiTheme.Backdrop(new Rect(0, 0, Screen.width, Screen.height), true);
            GUI.skin.font = CharacterUi.Font;
            // The panel is at most 540 wide and centered. On a 1920×1080 screen, width is 540, x
            // is 690 and y is max(18, 265) = 265.
            float width = Mathf.Min(540, Screen.width - 36), x = (Screen.width - width) / 2,
                y = Mathf.Max(18, (Screen.height - 550) / 2);
            UiTheme.Panel(new Rect(x, y, width, 540), false, UiTheme.Gold);
            GUIStyle label = UiTheme.Label(18), title = UiTheme.Label(26, true, UiTheme.Gold);
            UiTheme.DrawText(new Rect(x + 24, y + 20, width - 48, 38), "迷域浪客 · 账号", title);
            // Greys out every control below while a request runs, so a second login cannot start.
            // It is restored at the end so later GUI is unaffected.
            GUI.enabled = !Busy;
            if (GUI.Button(new Rect(x + 24, y + 74, (width - 56) / 2, 36), "登录")) register = false;
            if (GUI.Button(new Rect(x + 32 + (width - 56) / 2, y + 74, (width - 56) / 2, 36), "注册")) register = true;
            UiTheme.DrawText(new Rect(x + 24, y + 122, width - 48, 28), "账号名（3–24位字母、数字或下划线）", label);
            username = GUI.TextField(new Rect(x + 24, y + 154, width - 48, 36), username, 24);
            UiTheme.DrawText(new Rect(x + 24, y + 202, width - 48, 28), "密码（至少6个字符）", label);
            password = GUI.PasswordField(new Rect(x + 24, y + 232, width - 48, 36), password, '●', 128);
            if (register)
            {
                UiTheme.DrawText(new Rect(x + 24, y + 279, width - 48, 28), "确认密码", label);
                confirmation = GUI.PasswordField(new Rect(x + 24, y + 311, width - 48, 36), confirmation, '●', 128);
            }
            if (GUI.Button(new Rect(x + 24, y + 365, width - 48, 40), Busy ? "正在连接…" : register ? "注册并登录" : "登录"))
            {
                // The confirmation is only checked locally. Credentials go out anonymous, with no
                // old token attached.
                if (register && password != confirmation) notice = "两次密码不一致。";
                else StartCoroutine(Request(register ? "/api/auth/register" : "/api/auth/login",
                    new AccountCredentials { username = username, password = password }, true));
            }
            UiTheme.DrawText(new Rect(x + 24, y + 416, width - 48, 58), notice, label);
            if (GUI.Button(new Rect(x + 24, y + 483, width - 48, 32), "离线本地角色（收益暂不回写账号）"))
                EnterOffline();
            GUI.enabled = true;
            return true;
        }

        public void DrawBanner(float x, float y, float width)
        {
            GUIStyle label = UiTheme.Label(14);
            UiTheme.DrawText(new Rect(x, y, width - 100, 30),
                UseOffline ? "离线本地角色" : LoggedIn ? "账号 · " + Snapshot.username : "未登录", label);
            // One button either leaves offline mode or logs out, depending on the mode.
            if (GUI.Button(new Rect(x + width - 96, y, 92, 28),
                UseOffline ? "登录账号" : "退出账号"))
            {
                if (UseOffline) ReturnOnline();
                else Logout();
            }
        }

        public void DrawSyncWarning()
        {
            // Dismissing clears only the flag. The text stays and shows again if a later reply
            // reports tampering.
            if (!SyncTampered || GetComponent<NetworkManager>().IsListening) return;
            UiTheme.Panel(new Rect(20, Screen.height - 95, Screen.width - 40, 75), false, UiTheme.Gold);
            UiTheme.DrawText(new Rect(32, Screen.height - 88, Screen.width - 160, 60),
                syncWarning, UiTheme.Label(16));
            if (GUI.Button(new Rect(Screen.width - 116, Screen.height - 72, 84, 32), "知道了"))
                SyncTampered = false;
        }
    }
}
