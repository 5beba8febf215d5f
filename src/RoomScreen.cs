/*
 * Runs the IMGUI front end for a networked room game. It resolves and stores server connection
 * details, starts solo or multiplayer sessions through the sibling TrainingSession, and picks what
 * to draw from the local room's phase: login, shop, character setup, main menu, lobby, skill
 * selection, statistics, combat HUD or results. Update handles per-frame input, a deferred
 * connection save and an automatic ready sequence for solo play. A static reference to the last
 * awakened instance lets CombatInputBlocked be read without an instance. Start must run before
 * Update or Draw, because it fetches the session, directory and manager from the same GameObject.
 */
using System.Linq;
using UnityEngine;
using System;
using UnityEngine.InputSystem;
using Unity.Netcode;
namespace LabScavs
{
public sealed class RoomScreen : MonoBehaviour
{
    private readonly SkillSelectionPanel skillPanel = new SkillSelectionPanel();
    public SkillSelectionPanel SelectionPanel { get { return skillPanel; } }
    public CombatStatisticsPanel StatisticsPanel { get; } = new CombatStatisticsPanel();
    /// <summary>
    /// Messages are chosen in priority order. A failed save wins first. If either the address or
    /// the invite is non-empty, the availability string decides the message: "stopped" gives the
    /// not-yet-connectable note, and any other value, such as "unknown", gives the unverified note.
    /// Otherwise the default local-save note is shown.
    /// </summary>
    public string ConnectionNotice
    {
        get
        {
            if (connectionSaveFailed) return "连接信息保存失败；请使用可写目录。";
            if (!string.IsNullOrEmpty(address) || !string.IsNullOrEmpty(invite))
                return connectionAvailability == "stopped"
                    ? "已保存连接信息；原测试服已停止，尚不可连接。"
                    : "已保存连接信息；服务器可用性尚未验证。";
            return "连接信息会保存在本机。";
        }
    }
    /// <summary>
    /// The verification override applies only when the probe is enabled and an override has been
    /// set; otherwise the real application focus is used.
    /// </summary>
    private bool StatisticsFocused => LobbySmokeProbe.Enabled && verificationStatisticsFocused.HasValue
        ? verificationStatisticsFocused.Value : Application.isFocused;

    /// <summary>
    /// Calls are ignored unless the probe is enabled, so normal play never stores an override.
    /// </summary>
    public void StatisticsFocusForVerification(bool focused)
    {
        if (LobbySmokeProbe.Enabled) verificationStatisticsFocused = focused;
    }

    /// <summary>
    /// Performs the same statistics update that Update does, but on demand; it does nothing while
    /// the probe is disabled.
    /// </summary>
    public void PollStatisticsForVerification()
    {
        if (LobbySmokeProbe.Enabled)
            StatisticsPanel.Update(manager.LocalClient?.PlayerObject?.GetComponent<RoomMember>(),
                StatisticsFocused);
    }
    /// <summary>
    /// True when this peer leads its room; before its room exists, whether it asked to create one.
    /// </summary>
    public bool IsRoomHost
    {
        get
        {
            // This lookup is null-safe. It yields null when the manager is unset or the local
            // client has no player object yet.
            RoomMember self=manager!=null?manager.LocalClient?.PlayerObject?.GetComponent<RoomMember>():null;
            // Once the peer is in a room, leadership comes from RoomMember. Before that it falls
            // back to the session's RoomCreate flag, and it is false if the session is null.
            return self!=null&&self.Room!=null?self.IsLeader:session!=null&&session.RoomCreate;
        }
    }
    /// <summary>
    /// The editable address and invite. SaveConnection compares them with savedAddress and
    /// savedInvite to skip unchanged writes, and DrawMenu restores them from those fields after
    /// going offline.
    /// </summary>
    private string address="";
    private string invite="";
    /// <summary>
    /// Start overwrites this default with the normalized room-code argument.
    /// </summary>
    private string code="TEST";
    private string savedAddress="";
    private string savedInvite="";
    /// <summary>
    /// Reset to "unknown" on every edit; ConnectionNotice only checks it against "stopped".
    /// </summary>
    private string connectionAvailability = "unknown";
    /// <summary>
    /// Realtime deadline for a deferred save; -1 means no save is pending. Update fires the save
    /// once the deadline has passed.
    /// </summary>
    private float connectionSaveAt = -1f;
    private TrainingSession session;
    private RoomDirectory directory;
    private NetworkManager manager;
    private bool connectionSaveFailed;
    /// <summary>
    /// Built once, lazily, inside Draw, because they copy styles from GUI.skin.
    /// </summary>
    private UnityEngine.GUIStyle title,label,small,button,field,goldText,tealText;
    /// <summary>
    /// Both are re-read from the local member on each lobby draw; selectedTeam is 1-based.
    /// </summary>
    private int selectedColor;
    private int selectedTeam=1;
    /// <summary>
    /// autoSolo is set by SinglePlayer and cleared once Update has marked the player ready. The
    /// suppress flag keeps the read-only character view shut until the view key is released.
    /// </summary>
    private bool autoSolo,suppressCharacterViewUntilRelease;
    private GameMode autoSoloMode=GameMode.TrainingGround;
    private bool soloDifficultyOpen;
    private bool accountAddressApplied;
    /// <summary>
    /// Index into DungeonRules.Current.difficulties; it is shared by the solo difficulty grid and
    /// the auto-solo sequence.
    /// </summary>
    private int selectedDungeonDifficulty;
    public CharacterSetupPanel CharacterPanel { get; } = new CharacterSetupPanel();
    public AccountShopPanel ShopPanel { get; } = new AccountShopPanel();
    /// <summary>
    /// True while the C key is held, unless the verification override is present.
    /// </summary>
    private bool CharacterViewHeld => LobbySmokeProbe.Enabled && verificationCharacterHeld.HasValue
        ? verificationCharacterHeld.Value
        : Keyboard.current!=null && Keyboard.current.cKey.isPressed;
    private bool? verificationCharacterHeld;
    private bool verificationFocused;
    private bool? verificationStatisticsFocused;
    /// <summary>
    /// The focus override is used only when the held override also exists, so both overrides hinge
    /// on verificationCharacterHeld having a value.
    /// </summary>
    private bool CharacterViewFocused => LobbySmokeProbe.Enabled && verificationCharacterHeld.HasValue
        ? verificationFocused : Application.isFocused;
    /// <summary>
    /// Set by whichever instance ran Awake last; OnDestroy clears it only if it still points to
    /// that instance.
    /// </summary>
    private static RoomScreen active;

    private void Awake()
    {
        active=this;
    }

    /// <summary>
    /// False when there is no instance. Otherwise it blocks combat input during skill selection,
    /// after the arena is complete, while either panel is open, or in the same frame that a panel
    /// closed. The same-frame check stops the input that closed a panel from also acting as combat
    /// input. It also blocks while the read-only character view is held and not suppressed.
    /// </summary>
    public static bool CombatInputBlocked
    {
        get
        {
            return active!=null&&(active.directory?.LocalRoom?.Phase==RoomPhase.SkillSelection
                ||active.directory?.LocalRoom?.ArenaComplete==true||active.StatisticsPanel.IsOpen
                ||active.StatisticsPanel.LastClosedFrame==Time.frameCount
                ||active.CharacterPanel.IsOpen||active.CharacterPanel.LastClosedFrame==Time.frameCount
                ||(active.CharacterViewFocused&&active.CharacterViewHeld&&!active.suppressCharacterViewUntilRelease));
        }
    }
    private void OnDestroy()
    {
        // Flushes any pending connection edit before the object goes away.
        SaveConnection();
        CharacterPanel.Dispose();
        if(active==this)active=null;
    }
    public void Start()
    {
        // Ensures a DungeonUi exists, because Draw later fetches it with GetComponent.
        if(GetComponent<DungeonUi>()==null) gameObject.AddComponent<DungeonUi>();
        session=GetComponent<TrainingSession>(); directory=GetComponent<RoomDirectory>();
        manager=GetComponent<NetworkManager>();
        // Loads the saved preferences, then merges them with the URL argument, the join-code
        // environment variable and the availability argument.
        ConnectionPreferences saved=ConnectionPreferences.Load(ConnectionPreferences.FilePath);
        ConnectionPreferences resolved=ConnectionPreferences.Resolve(saved,
            TrainingSession.Argument("-labscavs-url"),
            Environment.GetEnvironmentVariable("LABSCAVS_JOIN_CODE"),
            TrainingSession.Argument("-labscavs-connection-availability"));
        address=resolved.address;invite=resolved.invite;
        connectionAvailability=resolved.availability;
        savedAddress=saved.address;savedInvite=saved.invite;
        // Writes the resolved values back only when they differ from the saved ones and this is
        // not a server process. force=true bypasses the online and unchanged checks in
        // SaveConnection.
        if(TrainingSession.Argument("-labscavs-mode")!="server"
            &&(address!=savedAddress||invite!=savedInvite
            ||resolved.availability!=saved.availability))
            SaveConnection(true);
        code=RoomJoinData.Normalize(TrainingSession.Argument("-labscavs-code")??"TEST");
        // When online, the fields show the account battle URL and the invite is cleared. The saved
        // values stay untouched, so DrawMenu can restore them later.
        if(AccountClient.Online){address=AccountClient.Instance.Settings.battleUrl;invite="";}
    }
    public void SinglePlayer(GameMode mode=GameMode.TrainingGround,int difficulty=-1)
    {
        // Ignored while the network manager is listening or still shutting down.
        if(manager.IsListening || manager.ShutdownInProgress)return;
        // A difficulty of -1, or any out-of-range index, keeps the current selection.
        if(difficulty>=0&&difficulty<DungeonRules.Current.difficulties.Length)selectedDungeonDifficulty=difficulty;
        // Online rooms get a random code: "S" followed by the first 7 hex digits of a GUID,
        // uppercased (for example "S3F9A0C1"). Offline rooms use the fixed code "SOLO".
        session.RoomCreate=true;session.RoomCode=AccountClient.Online
            ? "S"+Guid.NewGuid().ToString("N").Substring(0,7).ToUpperInvariant()
            : "SOLO";
        // Online, this joins the account battle server as a client. Offline, it hosts locally with
        // an empty address; the invite is empty in both cases.
        session.Begin(AccountClient.Online?"client":"host",AccountClient.Online?AccountClient.Instance.Settings.battleUrl:"",
            "");
        // Auto-ready is armed only if Begin left the manager hosting, or online and connected as a
        // client; otherwise autoSolo stays false.
        autoSolo=manager.IsHost||(AccountClient.Online&&manager.IsClient);autoSoloMode=mode;
    }
    private void Update()
    {
        // Saves once the debounce deadline passes; SaveConnection then clears or reschedules the
        // deadline.
        if(connectionSaveAt>=0f&&Time.realtimeSinceStartup>=connectionSaveAt)SaveConnection();
        RoomMember localMember=manager.LocalClient?.PlayerObject?.GetComponent<RoomMember>();
        StatisticsPanel.Update(localMember,StatisticsFocused);
        UpdateCharacterView(localMember);
        CharacterPanel.UpdateActionDrag(CharacterViewFocused);
        // The training-learn key name comes from the skill catalog rules and is parsed into the
        // Key enum. Because this comes last in the && chain, the parse only runs when every
        // earlier condition holds, and Enum.Parse throws if the name is not a Key member.
        if(localMember!=null&&localMember.Room!=null&&localMember.Room.AllowsPractice&&localMember.Room.Phase==RoomPhase.Combat&&Application.isFocused
            &&!CombatInputBlocked
            &&Keyboard.current!=null&&Keyboard.current[(Key)System.Enum.Parse(typeof(Key),SkillCatalog.Current.Data.rules.trainingLearnKey)].wasPressedThisFrame)
            localMember.RequestSkillLearning();
        // Takes at most one step per frame, and waits for the room to reflect each change before
        // moving on. For example, with Dungeon and difficulty 2: ChooseMode(Dungeon) is sent until
        // Mode matches, then ChooseDungeonDifficulty(2) until the index matches, and finally
        // SetReady(true) clears autoSolo.
        if(autoSolo&&localMember!=null&&localMember.Room!=null&&localMember.Room.Phase==RoomPhase.Lobby)
        {
            if(localMember.Room.Mode!=autoSoloMode)localMember.ChooseMode(autoSoloMode);
            else if(autoSoloMode==GameMode.Dungeon&&localMember.Room.DungeonDifficultyIndex!=selectedDungeonDifficulty)localMember.ChooseDungeonDifficulty(selectedDungeonDifficulty);
            else{localMember.SetReady(true);autoSolo=false;}
        }
    }

    /// <summary>
    /// Opens the read-only character view while the key is held with focus, and closes it
    /// otherwise.
    /// </summary>
    private void UpdateCharacterView(RoomMember member)
    {
        bool held=CharacterViewHeld, focused=CharacterViewFocused;
        // Releasing the key lifts the suppression, so the next press can open the view again.
        if(!held) suppressCharacterViewUntilRelease=false;
        // Losing focus while the read-only view is open suppresses the view. Refocusing with the
        // key still held therefore does not reopen it until the key is released.
        if(!focused&&CharacterPanel.IsReadOnly)suppressCharacterViewUntilRelease=true;
        // The view is blocked while statistics are open, while suppressed, with no member or room,
        // and in the lobby.
        bool blocked=StatisticsPanel.IsOpen||suppressCharacterViewUntilRelease||member==null
            ||member.Room==null||member.Room.Phase==RoomPhase.Lobby;
        if(held&&focused&&!blocked)
        {
            if(!CharacterPanel.IsOpen)
            {
                // Submits zero movement, facing up, once just before the view opens.
                member.GetComponent<NetworkPlayer>().SubmitMovement(Vector2.zero,Vector2.up);
                CharacterPanel.OpenReadOnly(member);
            }
        }
        else
        {
            // Only the read-only view is closed here; an editable panel opened through Open stays
            // open.
            if(CharacterPanel.IsReadOnly)CharacterPanel.Back();
        }
    }

    private void OnApplicationFocus(bool focused)
    {
        // Losing focus flushes any pending connection edit; closing through TryClosePanel also
        // sets the suppression.
        if(!focused)SaveConnection();
        if(!focused&&CharacterPanel.IsReadOnly)TryClosePanel();
    }

    /// <summary>
    /// Both values are stored only when the probe is enabled; after that, the held override stays
    /// in effect.
    /// </summary>
    public void SetCharacterViewInputForVerification(bool held, bool focused)
    {
        if(!LobbySmokeProbe.Enabled)return;
        verificationCharacterHeld=held;
        verificationFocused=focused;
    }

    /// <summary>
    /// Returns false when no panel is open. Closing the read-only view sets the suppression, so a
    /// key still held does not reopen it on the next frame.
    /// </summary>
    public bool TryClosePanel()
    {
        if(!CharacterPanel.IsOpen)return false;
        if(CharacterPanel.IsReadOnly)suppressCharacterViewUntilRelease=true;
        CharacterPanel.Back();
        return true;
    }

    public static bool PointerOverControls(Vector2 mouse)
    {
        return CombatHud.BlocksPointer(mouse);
    }

    public void Draw(string status)
    {
        // The draw order ends at the first match: batch mode draws nothing, then login before a
        // room exists, the shop, the character panel, and finally the menu, lobby or in-game
        // layers.
        if(Application.isBatchMode)return;
        TimedStatusHud.BeginFrame();UiTheme.ApplySkin();GUI.skin.font=CharacterUi.Font;
        // When DrawLogin returns true, nothing else is drawn this frame.
        if(directory.LocalRoom==null&&AccountClient.Instance!=null&&AccountClient.Instance.DrawLogin())return;
        if(directory.LocalRoom==null&&ShopPanel.IsOpen){ShopPanel.Draw();return;}
        if(CharacterPanel.IsOpen){CharacterPanel.Draw();return;}
        if(title==null){
            title=new GUIStyle(GUI.skin.label){font=UiTheme.HeadingFont,fontSize=UiTuning.Current.menuTitle,fontStyle=FontStyle.Bold};title.normal.textColor=UiTheme.ContentColor(UiTheme.Gold);
            label=new GUIStyle(GUI.skin.label){fontSize=UiTuning.Current.menuText,wordWrap=true};small=new GUIStyle(GUI.skin.label){fontSize=UiTuning.Current.menuSmall,wordWrap=true};small.normal.textColor=UiTheme.ContentColor(UiTheme.Muted);
            button=new GUIStyle(GUI.skin.button){font=CharacterUi.Font,fontSize=UiTuning.Current.menuText};
            field=new GUIStyle(GUI.skin.textField){font=CharacterUi.Font,fontSize=UiTuning.Current.menuText};
            goldText=UiTheme.Label(UiTuning.Current.menuText,true,UiTheme.Gold);
            tealText=UiTheme.Label(UiTuning.Current.characterSection,true,UiTheme.Teal);}
        NetworkRoom room=directory.LocalRoom;
        // The backdrop is drawn only outside a room or in the lobby.
        if(room==null||room.Phase==RoomPhase.Lobby)UiTheme.Backdrop(new Rect(0,0,Screen.width,Screen.height));
        if(room==null || room.Phase==RoomPhase.Lobby)
        {
            Matrix4x4 oldMatrix=GUI.matrix;
            // The menu and lobby are laid out in design units of screen size divided by scale. For
            // example, a scale of 1.5 on 1920×1080 gives 1280×720. The finally block restores the
            // matrix even if drawing throws.
            float scale=MenuScale(Screen.width,Screen.height);GUI.matrix=Matrix4x4.Scale(Vector3.one*scale);
            try
            {
                float designWidth=Screen.width/scale,designHeight=Screen.height/scale;
                if(room==null)DrawMenu(status,designWidth,designHeight);
                else DrawLobby(room,manager.LocalClient.PlayerObject.GetComponent<RoomMember>(),designWidth,designHeight);
            }
            finally{GUI.matrix=oldMatrix;}
            return;
        }
        RoomMember local=manager.LocalClient.PlayerObject.GetComponent<RoomMember>();
        // The statistics panel replaces all other in-game drawing; skill selection takes priority
        // next.
        if(StatisticsPanel.IsOpen){StatisticsPanel.Draw(room,local,session.Leave);return;}
        if(room.Phase==RoomPhase.SkillSelection)
        {
            skillPanel.Draw(room,local,session.Leave);
            return;
        }
        room.Dummy?.DrawHealthBar();
        // In dungeon practice, every practice dummy other than the room's main dummy also gets a
        // health bar. Objects are searched each frame and filtered by room.
        if(room.Mode==GameMode.Dungeon&&room.DungeonCanPractice)
            foreach(TrainingDummy dummy in UnityEngine.Object.FindObjectsByType<TrainingDummy>(FindObjectsSortMode.None))
                if(dummy!=room.Dummy&&room.IsDungeonPracticeDummy(dummy))dummy.DrawHealthBar();
        foreach(NetworkHound hound in UnityEngine.Object.FindObjectsByType<NetworkHound>(FindObjectsSortMode.None))
            if(hound.Room==room)hound.DrawHealthBar();
        foreach(NetworkGoblin goblin in UnityEngine.Object.FindObjectsByType<NetworkGoblin>(FindObjectsSortMode.None))
            if(goblin.Room==room)goblin.DrawHealthBar();
        PlayerHealthBars.Draw(room,local);DamageNumbers.Draw(room);CombatHud.Draw(room,local,session.Leave);
        TimedStatusHud.DrawTooltip();GetComponent<DungeonUi>()?.Draw(room,local);
        if(room.Phase==RoomPhase.Preparing)
        {
            // The title style is shared, so its alignment is centered only for this countdown and
            // then restored. ResultsRemaining is rounded up, so 2.1 shows 3.
            TextAnchor oldAlignment=title.alignment;title.alignment=TextAnchor.MiddleCenter;
            UiTheme.DrawText(new Rect(Screen.width/2f-220f,Screen.height*0.27f,440,50),"准备 · "+Mathf.CeilToInt(room.ResultsRemaining)+" 秒后开始",UiTheme.ModeStartStyle(title,true));title.alignment=oldAlignment;
        }
        if(room.Phase==RoomPhase.Results)
        {
            // A finished arena shows its own summary instead of the round result box.
            if(room.ArenaComplete){DrawArenaFinal(room,local);return;}
            float ox=(Screen.width-460)/2f,oy=(Screen.height-170)/2f;GUI.Box(new Rect(ox,oy,460,170),GUIContent.none);
            // Winner 0 means a draw, 1 to maxPlayers is a team number, and anything higher is the
            // NPC side. With maxPlayers 4, Winner 5 shows the NPC win.
            string winner=room.Winner==0?"平局":(room.Winner<=directory.Tuning.maxPlayers?"队伍 "+room.Winner+" 获胜":"NPC 队获胜");
            UiTheme.DrawText(new Rect(ox+25,oy+20,410,38),winner,title);
            UiTheme.DrawText(new Rect(ox+25,oy+70,410,60),Mathf.CeilToInt(room.ResultsRemaining)+" 秒后选择技能。\n全员学习或跳过后进入下一轮。",label);
        }
    }

    private void DrawArenaFinal(NetworkRoom room,RoomMember self)
    {
        // Once the results timer has run out, the final statistics panel (final flag set) takes
        // over from the summary.
        if(room.ResultsRemaining<=0f){StatisticsPanel.Draw(room,self,session.Leave,true);return;}
        ArenaMatchResult result=room.ArenaFinalResult;
        Rect panel=new Rect((Screen.width-640)/2f,(Screen.height-430)/2f,640,430);UiTheme.Panel(panel,true,UiTheme.Gold);
        UiTheme.DrawText(new Rect(panel.x+24,panel.y+18,592,42),"竞技场结束 · 队伍 "+result.winnerTeam+" 获胜",title);
        UiTheme.DrawText(new Rect(panel.x+24,panel.y+65,592,26),"累计 "+result.rounds+" 轮 · 先获 "+result.winsToFinish+" 胜",small);
        ArenaRewardLine[] rewards=room.ArenaRewards==null?null:room.ArenaRewards.players;
        float y=panel.y+106;
        foreach(ArenaMatchPlayer player in result.players)
        {
            // Rewards are matched by playerId; a player with no matching line gets no reward text.
            ArenaRewardLine reward=rewards==null?null:rewards.FirstOrDefault(p=>p.playerId==player.playerId);
            // The equipment count is appended only when it is above zero.
            string rewardText=reward==null?"":" · "+reward.gold+" 金币"+(reward.equipmentCount>0?" / "+reward.equipmentCount+" 件装备":"");
            UiTheme.DrawText(new Rect(panel.x+24,y,592,28),player.name+" · 队伍 "+player.team+" · "+player.wins+" 胜"+rewardText,label);
            y+=30;
        }
        // Settled and Practice each get their own message; any other state shows the pending-retry
        // message.
        string state=room.ArenaRewardsState==ArenaRewardState.Settled
            ?"奖励已到账；回到主菜单刷新仓库。"
            :room.ArenaRewardsState==ArenaRewardState.Practice
                ?"本地练习结果；没有正式账号奖励。"
                :"奖励确认中；服务器保留同一比赛结果自动重试。";
        UiTheme.DrawText(new Rect(panel.x+24,panel.y+354,592,54),state,small);
    }
    /// <summary>
    /// Uses CombatHud's scale, so the menu and the HUD share one scaling rule.
    /// </summary>
    public static float MenuScale(float width,float height)
    {
        return CombatHud.Scale(width,height);
    }
    /// <summary>
    /// A fixed 1180×730 design rectangle centered in the given size. For 1280×720 this gives x=50
    /// and y=-5.
    /// </summary>
    public static Rect MenuBounds(float width,float height)
    {
        return new Rect((width-1180f)/2f,(height-730f)/2f,1180f,730f);
    }
    /// <summary>
    /// The same rectangle DrawMenu uses for the server address field, exposed so other code can
    /// locate that field.
    /// </summary>
    public static Rect MenuAddressRect(float width,float height)
    {
        Rect bounds=MenuBounds(width,height);
        return new Rect(bounds.x+486f,bounds.y+354f,536f,38f);
    }
    private void DrawMenu(string status,float width,float height)
    {
        // The account address is applied once per online period; going offline puts the user's saved
        // address and invite back and re-arms it for the next login.
        if(AccountClient.Online&&!accountAddressApplied){address=AccountClient.Instance.Settings.battleUrl;invite="";accountAddressApplied=true;}
        if(!AccountClient.Online&&accountAddressApplied){address=savedAddress;invite=savedInvite;accountAddressApplied=false;}
        Rect menu=MenuBounds(width,height);
        float x=menu.x,y=menu.y;
        UiTheme.Emblem(new Rect(x+6,y+9,76,76),UiTheme.Gold);UiTheme.DrawText(new Rect(x+94,y+12,330,49),"迷域浪客",title);
        UiTheme.DrawText(new Rect(x+96,y+64,330,26),"LABYRINTH SCAVENGER",small);
        AccountClient.Instance?.DrawBanner(x+18,y+99,382);
        UiTheme.DrawText(new Rect(x+18,y+142,380,52),"整装，向迷域出发",title);
        UiTheme.DrawText(new Rect(x+20,y+204,365,70),"收集装备 · 组合技能 · 与伙伴并肩探索",label);
        UiTheme.DrawText(new Rect(x+20,y+298,360,48),"地下城 / 竞技场 / 训练场",small);
        UiTheme.Panel(new Rect(x+454,y+12,708,706),false,UiTheme.Gold);
        UiTheme.DrawText(new Rect(x+486,y+38,650,42),"开始冒险",title);
        // Until character data is ready, the right panel shows only the status text.
        if(!session.CharacterDataReady){UiTheme.DrawText(new Rect(x+486,y+100,630,100),status,label);return;}
        CharacterProfile profile=CharacterStore.Current;DerivedStats stats=CharacterRules.Calculate(profile,CharacterBalance.Current);
        UiTheme.Panel(new Rect(x+10,y+375,408,239),false,UiTheme.Teal);UiTheme.DrawText(new Rect(x+30,y+388,360,46),profile.name,title);
        UiTheme.DrawText(new Rect(x+30,y+437,350,28),"生命 "+stats.maxHealth+"   ·   攻击力 "+stats.attack.ToString("0.##"),label);
        EquipmentSlotDefinition[] slots=CharacterBalance.Current.slots;
        // Slots are spaced 122 units apart. Each label prefers the generated instance name, then
        // the equipped definition's name, then the slot name.
        for(int slot=0;slot<slots.Length;slot++)
        {
            EquipmentDefinition item=CharacterRules.Equipped(profile,slots[slot].id,CharacterBalance.Current);
            EquipmentInstance instance=CharacterInstances.Find(profile,CharacterInstances.EquippedInstance(profile,slots[slot].id));
            EquipmentIcons.DrawSlot(new Rect(x+32+slot*122,y+482,72,72),item,false,instance);
            UiTheme.DrawText(new Rect(x+22+slot*122,y+557,113,27),instance==null?(item?.name??slots[slot].name):EquipmentGenerator.Name(instance),small);
        }
        UiTheme.DrawText(new Rect(x+26,y+640,380,27),"局外金币   "+profile.gold,goldText);UiTheme.DrawText(new Rect(x+26,y+684,398,26),CharacterUi.ClientLabel,small);
        // Menu actions are disabled while a connection is active or shutting down.
        GUI.enabled=!manager.IsListening && !manager.ShutdownInProgress;
        if(UiTheme.DrawButton(new Rect(x+486,y+94,386,42),"角色与仓库  /  整理装备",button))CharacterPanel.Open();
        // The shop also requires being online, logged in and not busy; this narrows the enabled
        // state set just above.
        GUI.enabled=GUI.enabled&&AccountClient.Online&&AccountClient.Instance.LoggedIn&&!AccountClient.Instance.Busy;
        if(UiTheme.DrawButton(new Rect(x+888,y+94,242,42),"商店  /  买卖装备",button))ShopPanel.Open();
        GUI.enabled=!manager.IsListening && !manager.ShutdownInProgress;
        if(UiTheme.DrawButton(new Rect(x+486,y+158,313,64),"训练场\n自由练习",button))SinglePlayer(GameMode.TrainingGround);
        if(UiTheme.DrawButton(new Rect(x+815,y+158,315,64),"黑锅寨\n单人探索",UiTheme.Primary(UiTuning.Current.menuText)))soloDifficultyOpen=!soloDifficultyOpen;
        // The difficulty panel replaces the partner section for this frame and returns early,
        // after re-enabling the GUI.
        if(soloDifficultyOpen)
        {
            UiTheme.Panel(new Rect(x+480,y+272,656,354),true,UiTheme.Gold);
            UiTheme.DrawText(new Rect(x+504,y+294,608,42),"黑锅寨 · 选择难度",title);
            selectedDungeonDifficulty=UiTheme.DrawGrid(new Rect(x+504,y+361,608,45),selectedDungeonDifficulty,DungeonRules.Current.difficulties.Select(d=>d.name).ToArray(),3,button);
            // Shows the multipliers of whichever difficulty is currently selected in the grid.
            DungeonDifficulty difficulty=DungeonRules.Current.difficulties[selectedDungeonDifficulty];
            UiTheme.DrawText(new Rect(x+504,y+436,608,70),$"怪物生命 ×{difficulty.health} · 伤害 ×{difficulty.damage} · 金币 ×{difficulty.gold}",label);
            if(UiTheme.DrawButton(new Rect(x+504,y+541,395,51),"进入地下城",UiTheme.Primary(UiTuning.Current.menuText))){soloDifficultyOpen=false;SinglePlayer(GameMode.Dungeon,selectedDungeonDifficulty);}
            if(UiTheme.DrawButton(new Rect(x+915,y+541,197,51),"返回",button))soloDifficultyOpen=false;
            GUI.enabled=true;
            return;
        }
        GUI.enabled=true;UiTheme.Fill(new Rect(x+486,y+254,644,2),UiTheme.Raised);UiTheme.DrawText(new Rect(x+486,y+270,644,35),"与伙伴组队",tealText);
        // A snapshot taken before the fields are drawn, so edits made this frame can be detected.
        string oldAddress=address,oldInvite=invite;
        // Online, the fields are forced to the account values every frame. Those match the
        // snapshot, so no edit is recorded.
        if(AccountClient.Online){address=AccountClient.Instance.Settings.battleUrl;invite="";UiTheme.DrawText(new Rect(x+486,y+321,644,26),"长期服务器",small);UiTheme.DrawText(new Rect(x+486,y+354,644,38),"迷域浪客 · 在线房间",label);UiTheme.DrawText(new Rect(x+486,y+407,644,70),"账号验证已启用。输入房间码即可创建或加入；全员准备后开始。",label);}
        else
        {
        // The address is capped at 512 characters, matching the paste limit.
        UiTheme.DrawText(new Rect(x+486,y+321,644,26),"服务器地址  /  HTTPS · WSS",small);GUI.SetNextControlName("server-address");address=GUI.TextField(MenuAddressRect(width,height),address,512,field);
        if(UiTheme.DrawButton(new Rect(x+1034,y+354,96,38),"粘贴",button))address=PasteConnectionValue(GUIUtility.systemCopyBuffer,512);
        // The invite is masked and capped at PlaytestConnection.MaxCodeLength, both when typed and
        // when pasted.
        UiTheme.DrawText(new Rect(x+486,y+407,644,26),"服务器邀请码",small);GUI.SetNextControlName("server-invite");invite=GUI.PasswordField(new Rect(x+486,y+440,536,38),invite,'*',PlaytestConnection.MaxCodeLength,field);
        if(UiTheme.DrawButton(new Rect(x+1034,y+440,96,38),"粘贴",button))invite=PasteConnectionValue(GUIUtility.systemCopyBuffer,PlaytestConnection.MaxCodeLength);
        }
        // Any change resets availability and debounces a save.
        if(address!=oldAddress||invite!=oldInvite)ConnectionEdited();
        UiTheme.DrawText(new Rect(x+486,y+493,644,26),"房间码  /  1–12 位字母、数字、_ 或 -",small);
        // Capped at 12 characters here; normalized only when connecting.
        GUI.SetNextControlName("room-code");code=GUI.TextField(new Rect(x+486,y+526,644,38),code,12,field);
        GUI.enabled=!manager.IsListening && !manager.ShutdownInProgress;
        if(UiTheme.DrawButton(new Rect(x+486,y+589,312,48),"创建房间",button))Connect(true);
        if(UiTheme.DrawButton(new Rect(x+814,y+589,316,48),"加入房间",UiTheme.Primary(UiTuning.Current.menuText)))Connect(false);
        GUI.enabled=true;
        if(manager.IsListening&&UiTheme.DrawButton(new Rect(x+486,y+653,170,32),"取消连接",button))session.Leave();
        // While not connected, offline users see ConnectionNotice; online users see the
        // server-storage note instead.
        if(!manager.IsListening)UiTheme.DrawText(new Rect(x+486,y+650,644,30),AccountClient.Online?"账号装备与金币由服务器保存。":ConnectionNotice,small);
        // The default English status is replaced by a localized prompt; any other status is shown
        // unchanged.
        UiTheme.DrawText(new Rect(x+486,y+683,644,32),status=="Choose how to play."?"选择一个入口开始冒险。":status,small);
    }
    public static string PasteConnectionValue(string clipboard,int maximum)
    {
        // Null becomes empty. Outer whitespace is trimmed, and every CR and LF is removed,
        // including inner ones. The result is then cut to the maximum; for example, "  ab\ncd  "
        // with a maximum of 3 gives "abc".
        string value=(clipboard??"").Trim().Replace("\r","").Replace("\n","");
        return value.Length<=maximum?value:value.Substring(0,maximum);
    }
    private void Connect(bool create)
    {
        // Saves before connecting, so the values actually used are persisted. The room code is
        // normalized first.
        SaveConnection();
        session.RoomCreate=create;session.RoomCode=RoomJoinData.Normalize(code);session.Begin("client",address,invite);
    }

    private void ConnectionEdited()
    {
        // Edited values have not been verified, and each edit pushes the save deadline another 0.5
        // s out.
        connectionAvailability="unknown";
        connectionSaveAt=Time.realtimeSinceStartup+0.5f;
    }

    private void SaveConnection(bool force=false)
    {
        // Server processes never write preferences, even when forced.
        if(TrainingSession.Argument("-labscavs-mode")=="server")return;
        // While online the fields hold the account battle address, which is not the user's own.
        if(!force&&AccountClient.Online){connectionSaveAt=-1f;return;}
        // Skips unchanged fields. A change to availability alone is written only when forced.
        if(!force&&address==savedAddress&&invite==savedInvite){connectionSaveAt=-1f;return;}
        // Save returns success; the failure flag drives the first ConnectionNotice message.
        connectionSaveFailed=!new ConnectionPreferences{address=address,invite=invite,
            availability=connectionAvailability}.Save(ConnectionPreferences.FilePath);
        if(connectionSaveFailed)
        {
            // After a failure, the same values are retried 2 seconds later through Update.
            connectionSaveAt=Time.realtimeSinceStartup+2f;
        }
        else
        {
            // Records what was written, so later unchanged checks compare against it.
            savedAddress=address;savedInvite=invite;connectionSaveAt=-1f;
        }
    }

    public bool VerifyConnectionFields(string url,string secret,bool edit)
    {
        // Returns false outside debug builds or when the probe is disabled. With edit set, the
        // values are applied as if typed, including the debounced save.
        if(!UnityEngine.Debug.isDebugBuild||!ConnectionMenuProbe.Enabled) return false;
        if(edit){address=url;invite=secret;ConnectionEdited();}
        return address==url&&invite==secret;
    }
    private void DrawLobby(NetworkRoom room,RoomMember self,float width,float height)
    {
        // The lobby is 840 units wide, centered, with margins of at least 16 by 15 design units.
        float x=Mathf.Max(16f,(width-840f)/2f),y=Mathf.Max(15f,(height-635f)/2f);UiTheme.Panel(new Rect(x-24,y-18,888,656),false,UiTheme.Gold);UiTheme.DrawText(new Rect(x,y,840,42),GameModes.Name(room.Mode)+"  /  "+room.Code+"  /  "+room.Members.Length+" / "+directory.Tuning.maxPlayers+" 人",title);
        // Only the leader can change the mode.
        GUI.enabled=self.IsLeader;
        if(UiTheme.DrawButton(new Rect(x,y+42,164,32),(room.Mode==GameMode.TrainingGround?"✓ ":"")+"训练场",button))self.ChooseMode(GameMode.TrainingGround);
        if(UiTheme.DrawButton(new Rect(x+180,y+42,164,32),(room.Mode==GameMode.Arena?"✓ ":"")+"竞技场",button))self.ChooseMode(GameMode.Arena);
        if(UiTheme.DrawButton(new Rect(x+360,y+42,164,32),(room.Mode==GameMode.Dungeon?"✓ ":"")+"黑锅寨",button))self.ChooseMode(GameMode.Dungeon);
        GUI.enabled=true;
        UiTheme.DrawText(new Rect(x+540,y+44,300,30),"房主选模式 · 全员准备",small);
        for(int i=0;i<room.Members.Length;i++)
        {
            RoomMember member=room.Members[i];
            UiTheme.Panel(new Rect(x-4,y+81+i*29,848,28),true);
            // Draws the member's color swatch, then restores GUI.color for the following controls.
            Color color=GUI.color;GUI.color=directory.Tuning.playerColors[member.ColorIndex];GUI.DrawTexture(new Rect(x,y+89+i*29,16,16),Texture2D.whiteTexture);GUI.color=color;
            UiTheme.DrawText(new Rect(x+29,y+83+i*29,800,28),(member.IsOwner?"你 · ":"")+member.CharacterName+(member.OwnerClientId==room.Leader?" [房主]":"")+"    队伍 "+member.Team+(member.Ready?"    已准备":"    整装中…")+"    |    "+member.PingLabel,label);
        }
        UiTheme.DrawText(new Rect(x,y+328,840,26),room.Mode==GameMode.Dungeon?"本局难度 · 房主选择，开始后锁定":"选择队伍",label);
        // In a dungeon the leader picks the difficulty, and a request is sent only when the grid
        // choice differs from the room's.
        if(room.Mode==GameMode.Dungeon)
        {
            GUI.enabled=self.IsLeader;
            int index=UiTheme.DrawGrid(new Rect(x,y+360,840,33),room.DungeonDifficultyIndex,DungeonRules.Current.difficulties.Select(d=>d.name).ToArray(),3,button);
            if(index!=room.DungeonDifficultyIndex)self.ChooseDungeonDifficulty(index);
            GUI.enabled=true;
        }
        else
        {
            selectedTeam=self.Team;GUI.enabled=room.Mode!=GameMode.Dungeon;
            // Offers one team per current member, 1-based; for example, three members give teams
            // 1–3. The grid is 0-based, hence the -1 going in and the +1 coming out.
            int chosenTeam=UiTheme.DrawGrid(new Rect(x,y+360,840,33),selectedTeam-1,Enumerable.Range(1,room.Members.Length).Select(t=>"队伍 "+t).ToArray(),Mathf.Max(1,room.Members.Length),button)+1;
            // The new team is sent along with the unchanged color.
            if(chosenTeam!=selectedTeam)self.Choose(chosenTeam,self.ColorIndex);
        }
        GUI.enabled=true;UiTheme.DrawText(new Rect(x,y+408,840,26),"角色颜色 · 与队伍独立",label);selectedColor=self.ColorIndex;
        for(int i=0;i<directory.Tuning.playerColors.Length;i++)
        {
            Color previous=GUI.backgroundColor;GUI.backgroundColor=directory.Tuning.playerColors[i];
            // Each color button keeps the current team and sends the new color index.
            if(UiTheme.DrawButton(new Rect(x+i*105,y+440,97,34),(i==selectedColor?"✓ ":"")+directory.Tuning.playerColorNames[i],button))self.Choose(self.Team,i);
            GUI.backgroundColor=previous;
        }
        if(UiTheme.DrawButton(new Rect(x,y+502,350,44),self.Ready?"取消准备":"准备出发",UiTheme.Primary(UiTuning.Current.menuText)))self.SetReady(!self.Ready);
        if(UiTheme.DrawButton(new Rect(x+490,y+502,350,44),"离开房间",button))session.Leave();
        // A non-empty StartError takes precedence over the mode hint.
        UiTheme.DrawText(new Rect(x,y+566,840,63),room.StartError!=""?room.StartError:room.Mode==GameMode.Dungeon?"黑锅寨：全员同队 · 开局三次学习 · F拾取 / B背包 · 营地可安全撤退。":room.Mode==GameMode.Arena?"竞技场：先获"+ArenaRules.Current.winsToFinish+"胜结束 · 开局三学 · 局间"+ArenaRules.Current.roundSelections+"学 · 胜方+"+ArenaRules.Current.winnerRerolls+" / 败方+"+ArenaRules.Current.loserRerolls+"刷新（可累计）。":"训练场：单队时NPC为敌队，多队时NPC中立。开局后锁定编队和配色。",small);
    }
}
}
