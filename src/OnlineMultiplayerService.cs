/*
 * Runs the online room flow on Unity Gaming Services: anonymous sign-in, creating or joining a
 * lobby by a four-digit code, polling it, and turning its data into an immutable room snapshot
 * that UI code reads through events. Host and guests agree on a start only through lobby data: the
 * host allocates a Relay server, starts Netcode as host and writes a countdown state, relay join
 * code and start stamp, and each client then runs its own five-second local countdown. When it
 * ends, the host loads the battle scene and each guest joins the relay as a client first. A
 * session counter, bumped on every leave or teardown, makes results from awaits started before a
 * leave discard themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
public sealed partial class OnlineMultiplayerService : MonoBehaviour
{
    /// <summary>
    /// Names equal to this value, or empty, count as automatic and are replaced by a positional
    /// default such as DUKE1.
    /// </summary>
    private const string LegacyDefaultDisplayName = "DUKENUKE";
    private const string DefaultDisplayNamePrefix = "DUKE";
    /// <summary>
    /// Public so callers can recognise the version-mismatch message that JoinRoomAsync writes to
    /// LastError.
    /// </summary>
    public const string VersionMismatchErrorPrefix = "Version mismatch:";

    /// <summary>
    /// Keys of the shared lobby data. The custom room code is also indexed in S1 so
    /// FindLobbyByRoomCodeAsync can filter on it.
    /// </summary>
    private const string RoomStateKey = "room_state";
    private const string RoundCountKey = "round_count";
    private const string DebugLoadoutKey = "debug_loadout";
    private const string RelayJoinCodeKey = "relay_join_code";
    private const string ReadyRevisionKey = "ready_revision";
    private const string SelectedColorKey = "selected_color";
    private const string CustomRoomCodeKey = "custom_room_code";
    private const string HostVersionKey = "host_version";
    private const string StartAtUnixMsKey = "start_at_unix_ms";
    private const string OriginalHostIdKey = "original_host_id";
    /// <summary>
    /// Per-player data keys, written with member visibility by BuildLobbyPlayer and
    /// UpdateLocalPlayerAsync.
    /// </summary>
    private const string DisplayNameKey = "display_name";
    private const string SavedDisplayNamePrefsKey = "desutanku_online_display_name";
    private const string ReadyKey = "ready";
    /// <summary>
    /// Values of the room_state lobby key. IsStartState treats both countdown and starting as start
    /// states.
    /// </summary>
    private const string WaitingState = "waiting";
    private const string CountdownState = "countdown";
    private const string StartingState = "starting";
    /// <summary>
    /// Polling runs on unscaled time from Update, so a paused timeScale does not stop lobby
    /// refreshes or the countdown.
    /// </summary>
    private const float PollIntervalSeconds = 1.5f;
    private const float HeartbeatIntervalSeconds = 15f;
    private const int StartCountdownSeconds = 5;
    /// <summary>
    /// How long a host change away from the original host may last before the room is treated as
    /// closed; see ApplyLobbySnapshot.
    /// </summary>
    private const float HostMismatchGraceSeconds = 6f;
    private const int MaxPlayers = 8;
    /// <summary>
    /// Lower bound applied to the transport's packet queue; an already larger value is kept.
    /// </summary>
    private const int MaxPacketQueueSize = 256;
    private static OnlineMultiplayerService instance;

    private Lobby currentLobby;
    private bool initializing;
    private bool initialized;
    private bool startJoinInFlight;
    private float pollTimer;
    private float heartbeatTimer;
    /// <summary>
    /// Unscaled time when a host mismatch was first seen, or -1 when there is none.
    /// </summary>
    private float originalHostMismatchSince = -1f;
    private bool hostLoadInFlight;
    private bool startGameInFlight;
    private bool defaultNameUpdateInFlight;
    private bool returnToTitleInFlight;
    /// <summary>
    /// Generation counter. Every leave or teardown path increments it, and async methods compare a
    /// captured copy after each await to drop work from an earlier room.
    /// </summary>
    private int lobbySessionVersion;
    /// <summary>
    /// These three fields cache the local countdown end for one lobby id and start stamp, so
    /// repeated polls of the same stamp keep the same deadline.
    /// </summary>
    private long startCountdownSourceUnixMs;
    private float startCountdownReadyAtRealtime = -1f;
    private string startCountdownLobbyId = string.Empty;
    private string localDisplayName;
    private OnlineRoomSnapshot snapshot = OnlineRoomSnapshot.Empty;

    public static OnlineMultiplayerService Instance
    {
        // Lazily creates a persistent GameObject hosting the service. AddComponent runs Awake at
        // once, so instance is already set when the assignment below runs.
        get
        {
            if (instance == null)
            {
                var serviceObject = new GameObject(nameof(OnlineMultiplayerService));
                instance = serviceObject.AddComponent<OnlineMultiplayerService>();
                DontDestroyOnLoad(serviceObject);
            }

            return instance;
        }
    }

    public bool IsBusy { get; private set; }
    public bool IsInLobby => currentLobby != null;
    /// <summary>
    /// True from the moment a countdown is visible, or a host start or client join is underway,
    /// until a battle scene is active. The leave methods without Force refuse to run while it
    /// holds.
    /// </summary>
    public bool IsMatchStartLocked =>
        currentLobby != null &&
        !IsOnlineBattleSceneLoaded() &&
        (snapshot.IsCountingDown ||
            startJoinInFlight ||
            hostLoadInFlight ||
            startGameInFlight);
    public string LastError { get; private set; }
    public OnlineRoomSnapshot Snapshot => snapshot;
    public static bool HasInstance => instance != null;

    /// <summary>
    /// Immutable view of one lobby member, built by ApplyLobbySnapshot. ColorIndex is -1 when no
    /// colour is stored.
    /// </summary>
    public readonly struct OnlinePlayerSnapshot
    {
        public readonly string PlayerId;
        public readonly string DisplayName;
        public readonly int ColorIndex;
        public readonly bool IsReady;
        public readonly bool IsHost;
        public readonly bool IsLocal;

        public OnlinePlayerSnapshot(
            string playerId,
            string displayName,
            int colorIndex,
            bool isReady,
            bool isHost,
            bool isLocal)
        {
            PlayerId = playerId;
            DisplayName = displayName;
            ColorIndex = colorIndex;
            IsReady = isReady;
            IsHost = isHost;
            IsLocal = isLocal;
        }
    }

    /// <summary>
    /// Immutable room view handed to SnapshotChanged listeners. A new instance replaces the old one
    /// on every applied lobby refresh.
    /// </summary>
    public readonly struct OnlineRoomSnapshot
    {
        public readonly string LobbyId;
        public readonly string RoomCode;
        public readonly bool IsHost;
        public readonly int RoundCount;
        public readonly bool IsDebugLoadoutEnabled;
        public readonly int ReadyRevision;
        public readonly string State;
        public readonly string RelayJoinCode;
        public readonly long StartAtUnixMs;
        /// <summary>
        /// Local unscaled time at which the start countdown ends, or -1 when no countdown is
        /// active.
        /// </summary>
        public readonly float LocalStartReadyAtRealtime;
        public readonly IReadOnlyList<OnlinePlayerSnapshot> Players;
        /// <summary>
        /// False for an empty player list, so an empty room never reads as all ready.
        /// </summary>
        public bool AllPlayersReady => Players != null && Players.Count > 0 && Players.All(player => player.IsReady);
        public bool IsCountingDown => State == CountdownState && StartAtUnixMs > 0;

        /// <summary>
        /// Rounds up so the display reaches 0 only at the deadline. For example, 2.3 s left shows
        /// 3, and any time past the deadline shows 0.
        /// </summary>
        public int CountdownRemainingSeconds
        {
            get
            {
                if (!IsCountingDown)
                {
                    return 0;
                }

                float remainingSeconds = LocalStartReadyAtRealtime - Time.unscaledTime;
                return Mathf.Max(0, Mathf.CeilToInt(remainingSeconds));
            }
        }

        /// <summary>
        /// Defaults match the parse fallbacks in ApplyLobbySnapshot: 3 rounds, ready revision 1,
        /// and no countdown (-1).
        /// </summary>
        public static readonly OnlineRoomSnapshot Empty = new OnlineRoomSnapshot(
            string.Empty,
            string.Empty,
            false,
            3,
            false,
            1,
            string.Empty,
            string.Empty,
            0,
            -1f,
            new List<OnlinePlayerSnapshot>());

        public OnlineRoomSnapshot(
            string lobbyId,
            string roomCode,
            bool isHost,
            int roundCount,
            bool isDebugLoadoutEnabled,
            int readyRevision,
            string state,
            string relayJoinCode,
            long startAtUnixMs,
            float localStartReadyAtRealtime,
            IReadOnlyList<OnlinePlayerSnapshot> players)
        {
            LobbyId = lobbyId;
            RoomCode = roomCode;
            IsHost = isHost;
            RoundCount = roundCount;
            IsDebugLoadoutEnabled = isDebugLoadoutEnabled;
            ReadyRevision = readyRevision;
            State = state;
            RelayJoinCode = relayJoinCode;
            StartAtUnixMs = startAtUnixMs;
            LocalStartReadyAtRealtime = localStartReadyAtRealtime;
            // Null players become an empty array so consumers can always call Count and Any.
            Players = players ?? Array.Empty<OnlinePlayerSnapshot>();
        }
    }

    public event Action<OnlineRoomSnapshot> SnapshotChanged;
    public event Action<string> ErrorChanged;

    /// <summary>
    /// Creates the service before the first scene loads, so a copy placed in a scene meets an
    /// existing instance in Awake and destroys itself.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        _ = Instance;
    }

    private void Awake()
    {
        // Keeps a single service. A later duplicate destroys its own GameObject and leaves the
        // first instance in place.
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void Update()
    {
        // Outside a lobby, no timers advance, so they start from the values CreateRoomAsync and
        // JoinRoomAsync reset them to.
        if (currentLobby == null)
        {
            return;
        }

        pollTimer += Time.unscaledDeltaTime;
        heartbeatTimer += Time.unscaledDeltaTime;

        // Only the effective host sends heartbeats, and only every 15 seconds of unscaled time.
        // The task is not awaited, and failures surface through SetError.
        if (snapshot.IsHost && heartbeatTimer >= HeartbeatIntervalSeconds)
        {
            heartbeatTimer = 0f;
            _ = SendHeartbeatAsync();
        }

        // Refreshes are fire-and-forget every 1.5 s. A slow call can overlap the next one;
        // RefreshLobbyAsync discards results that belong to an older session.
        if (pollTimer >= PollIntervalSeconds)
        {
            pollTimer = 0f;
            _ = RefreshLobbyAsync();
        }

        // Runs every frame so the scene load or relay join fires at the countdown deadline rather
        // than at the next poll.
        CheckCountdownProgress();
    }

    public async Task InitializeAsync()
    {
        if (initialized)
        {
            return;
        }

        // A second caller waits frame by frame until the first attempt ends and then returns. If
        // that attempt failed, initialized stays false and the waiter gets no exception.
        if (initializing)
        {
            while (initializing)
            {
                await Task.Yield();
            }

            return;
        }

        initializing = true;
        try
        {
            await UnityServices.InitializeAsync(new InitializationOptions());
            // Sign-in persists across calls, so anonymous sign-in only happens when no session
            // exists yet.
            if (!AuthenticationService.Instance.IsSignedIn)
            {
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
            }

            // The saved name is read once here. Until then localDisplayName is null, and
            // BuildLobbyPlayer sends an empty name.
            localDisplayName = LoadSavedDisplayName();
            initialized = true;
            SetError(string.Empty);
        }
        catch (Exception exception)
        {
            SetError($"UGS init failed: {exception.Message}");
            throw;
        }
        finally
        {
            initializing = false;
        }
    }

    public async Task CreateRoomAsync()
    {
        await RunBusyAsync(async () =>
        {
            await InitializeAsync();
            // Any current room is left first, so a player is never in two lobbies through this
            // service.
            await LeaveRoomInternalAsync();

            // No colour is sent on join, so ParseInt later reads the missing key as -1.
            var player = BuildLobbyPlayer(colorIndex: null);
            var roomCode = await GenerateUniqueRoomCodeAsync();
            // The host's build version and its own player id are stored so joiners can reject a
            // different build and ApplyLobbySnapshot can detect host migration.
            var data = new Dictionary<string, DataObject>
            {
                [CustomRoomCodeKey] = new DataObject(
                    DataObject.VisibilityOptions.Public,
                    roomCode,
                    DataObject.IndexOptions.S1),
                [HostVersionKey] = new DataObject(
                    DataObject.VisibilityOptions.Public,
                    GameBuildVersion.Current),
                [RoomStateKey] = new DataObject(
                    DataObject.VisibilityOptions.Public,
                    WaitingState),
                [RoundCountKey] = new DataObject(
                    DataObject.VisibilityOptions.Public,
                    OnlineMatchRuntime.RoundCount.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                [DebugLoadoutKey] = new DataObject(
                    DataObject.VisibilityOptions.Public,
                    bool.FalseString),
                [ReadyRevisionKey] = new DataObject(
                    DataObject.VisibilityOptions.Public,
                    "1"),
                [OriginalHostIdKey] = new DataObject(
                    DataObject.VisibilityOptions.Public,
                    AuthenticationService.Instance.PlayerId)
            };

            currentLobby = await LobbyService.Instance.CreateLobbyAsync($"Room-{roomCode}", MaxPlayers, new CreateLobbyOptions
            {
                IsPrivate = false,
                Player = player,
                Data = data
            });

            // Timers restart so the first heartbeat and poll come a full interval after entry.
            heartbeatTimer = 0f;
            pollTimer = 0f;
            ApplyLobbySnapshot(currentLobby);
        });
    }

    public async Task JoinRoomAsync(string roomCode)
    {
        await RunBusyAsync(async () =>
        {
            await InitializeAsync();
            await LeaveRoomInternalAsync();

            var normalizedCode = NormalizeRoomCode(roomCode);
            var lobby = await FindLobbyByRoomCodeAsync(normalizedCode);

            if (lobby == null)
            {
                throw new LobbyServiceException(LobbyExceptionReason.LobbyNotFound, "Room was not found.");
            }

            // Versions must match exactly (ordinal). A missing host version reads as empty, fails
            // the comparison and is shown as "unknown".
            var hostVersion = ReadLobbyData(lobby, HostVersionKey);
            if (!string.Equals(hostVersion, GameBuildVersion.Current, StringComparison.Ordinal))
            {
                var hostVersionLabel = string.IsNullOrEmpty(hostVersion) ? "unknown" : hostVersion;
                SetError($"{VersionMismatchErrorPrefix} host ver {hostVersionLabel} / your ver {GameBuildVersion.Current}");
                // Returns without joining. The previous room was already left above, and the error
                // text set here survives because RunBusyAsync only clears errors when it starts.
                return;
            }

            currentLobby = await LobbyService.Instance.JoinLobbyByIdAsync(lobby.Id, new JoinLobbyByIdOptions
            {
                Player = BuildLobbyPlayer(colorIndex: null)
            });

            heartbeatTimer = 0f;
            pollTimer = 0f;
            ApplyLobbySnapshot(currentLobby);
        });
    }

    public async Task LeaveRoomAsync()
    {
        // Refused during a start, since leaving then would break a countdown, relay join or host
        // load already in progress.
        if (IsMatchStartLocked)
        {
            SetError("Battle is starting.");
            return;
        }

        await RunBusyAsync(LeaveRoomInternalAsync);
    }

    public void LeaveRoomLocallyAndCleanup()
    {
        if (IsMatchStartLocked)
        {
            SetError("Battle is starting.");
            return;
        }

        LeaveRoomLocallyAndCleanupInternal();
    }

    /// <summary>
    /// Skips the start lock, for callers that must tear down even while a match is starting.
    /// </summary>
    public void ForceLeaveRoomLocallyAndCleanup()
    {
        LeaveRoomLocallyAndCleanupInternal();
    }

    public void ForgetCompletedMatchLocally()
    {
        // Does nothing while a return-to-title routine has already cleared the lobby and the match
        // runtime.
        if (returnToTitleInFlight && currentLobby == null && !OnlineMatchRuntime.HasPendingOnlineMatch)
        {
            return;
        }

        startJoinInFlight = false;
        hostLoadInFlight = false;
        startGameInFlight = false;
        originalHostMismatchSince = -1f;
        ResetLocalStartCountdown();
        // Incrementing the session counter makes in-flight refreshes and relay joins return
        // without touching the new state.
        lobbySessionVersion += 1;
        currentLobby = null;
        snapshot = OnlineRoomSnapshot.Empty;
        NotifySnapshotChanged();
        OnlineMatchRuntime.Reset();

        // Shutdown(true) discards queued network messages rather than flushing them.
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening)
        {
            NetworkManager.Singleton.Shutdown(true);
        }
    }

    private void LeaveRoomLocallyAndCleanupInternal()
    {
        // Values are captured before the state is cleared, because the service calls below run
        // afterwards without being awaited.
        var leftLobby = currentLobby;
        var wasHost = snapshot.IsHost;
        var localPlayerId = initialized && AuthenticationService.Instance.IsSignedIn
            ? AuthenticationService.Instance.PlayerId
            : string.Empty;

        startJoinInFlight = false;
        hostLoadInFlight = false;
        startGameInFlight = false;
        originalHostMismatchSince = -1f;
        ResetLocalStartCountdown();
        lobbySessionVersion += 1;
        currentLobby = null;
        snapshot = OnlineRoomSnapshot.Empty;
        NotifySnapshotChanged();
        OnlineMatchRuntime.Reset();

        // Here Shutdown uses its default and does not discard the message queue, unlike the other
        // teardown paths.
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening)
        {
            NetworkManager.Singleton.Shutdown();
        }

        // A host deletes the whole lobby and a guest only removes itself. Failures are swallowed
        // because local state is already gone.
        if (leftLobby != null && wasHost)
        {
            _ = DeleteLobbySilentlyAsync(leftLobby.Id);
        }
        else if (leftLobby != null && !string.IsNullOrEmpty(localPlayerId))
        {
            _ = RemovePlayerSilentlyAsync(leftLobby.Id, localPlayerId);
        }
    }

    public async Task SetRoundsAsync(int roundCount)
    {
        if (currentLobby == null || !snapshot.IsHost)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // Values outside 1 to 50 are pulled in, so 0 becomes 1 and 99 becomes 50, before the
            // value is written as an invariant-culture string.
            roundCount = Mathf.Clamp(roundCount, 1, 50);
            await LobbyService.Instance.UpdateLobbyAsync(currentLobby.Id, new UpdateLobbyOptions
            {
                Data = new Dictionary<string, DataObject>
                {
                    [RoundCountKey] = new DataObject(
                        DataObject.VisibilityOptions.Public,
                        roundCount.ToString(System.Globalization.CultureInfo.InvariantCulture))
                }
            });

            // The local runtime copy is set only after the lobby write succeeds. An exception
            // skips it, and RunBusyAsync reports the error.
            OnlineMatchRuntime.RoundCount = roundCount;
            await RefreshLobbyAsync();
        });
    }

    public async Task SetDebugLoadoutAsync(bool enabled)
    {
        if (currentLobby == null || !snapshot.IsHost)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            await LobbyService.Instance.UpdateLobbyAsync(currentLobby.Id, new UpdateLobbyOptions
            {
                Data = new Dictionary<string, DataObject>
                {
                    [DebugLoadoutKey] = new DataObject(
                        DataObject.VisibilityOptions.Public,
                        enabled ? bool.TrueString : bool.FalseString)
                }
            });

            OnlineMatchRuntime.IsDebugLoadoutEnabled = enabled;
            await RefreshLobbyAsync();
        });
    }

    public async Task ClaimColorAsync(int colorIndex)
    {
        if (currentLobby == null)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // Claiming a colour always clears the local ready flag, so the player has to confirm
            // again.
            await UpdateLocalPlayerAsync(colorIndex: colorIndex, isReady: false);
            await RefreshLobbyAsync();
        });
    }

    public async Task SetDisplayNameAsync(string displayName)
    {
        if (currentLobby == null)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // Blank input keeps the current local name, so clearing the field does not erase it.
            var normalizedName = string.IsNullOrWhiteSpace(displayName)
                ? localDisplayName
                : displayName.Trim();

            localDisplayName = normalizedName;
            SaveLocalDisplayName(normalizedName);
            // A name change also clears the colour (-1) and the ready flag.
            await UpdateLocalPlayerAsync(displayName: normalizedName, colorIndex: -1, isReady: false);
            await RefreshLobbyAsync();
        });
    }

    public async Task SetReadyAsync(bool isReady, int colorIndex = -1)
    {
        if (currentLobby == null)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // Ready is written together with the lobby's current ready revision.
            // ApplyLobbySnapshot treats a player as ready only when that stored revision matches
            // the lobby's.
            if (isReady)
            {
                // Also fires when the default colorIndex of -1 is used with isReady true.
                if (colorIndex < 0 || colorIndex >= OnlineMatchRuntime.AvailableColors.Count)
                {
                    throw new InvalidOperationException("Choose a color before confirming.");
                }

                // Checked against the last snapshot, where only other players who are already
                // ready hold a colour. The local colour is cleared before the exception, which
                // RunBusyAsync turns into LastError.
                if (IsColorTakenByReadyPlayer(colorIndex))
                {
                    await UpdateLocalPlayerAsync(
                        colorIndex: -1,
                        isReady: false,
                        readyRevision: snapshot.ReadyRevision);
                    throw new InvalidOperationException("That color is already taken. Choose another color.");
                }

                await UpdateLocalPlayerAsync(
                    colorIndex: colorIndex,
                    isReady: true,
                    readyRevision: snapshot.ReadyRevision);
            }
            else
            {
                await UpdateLocalPlayerAsync(
                    colorIndex: -1,
                    isReady: false,
                    readyRevision: snapshot.ReadyRevision);
            }

            await RefreshLobbyAsync();
        });
    }

    public async Task KickPlayerAsync(string playerId)
    {
        if (currentLobby == null || !snapshot.IsHost || string.IsNullOrEmpty(playerId))
        {
            return;
        }

        // The host and the local player cannot be kicked; both checks use the last snapshot.
        if (snapshot.Players.Any(player => player.PlayerId == playerId && (player.IsHost || player.IsLocal)))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await LobbyService.Instance.RemovePlayerAsync(currentLobby.Id, playerId);
            }
            catch (LobbyServiceException exception) when (exception.Reason == LobbyExceptionReason.PlayerNotFound)
            {
            }

            await RefreshLobbyAsync();
        });
    }

    public async Task RefreshRoomAsync()
    {
        await RunBusyAsync(RefreshLobbyAsync);
    }

    public async Task StartGameAsync()
    {
        if (currentLobby == null)
        {
            return;
        }

        // The start conditions are checked against freshly polled data: this player is the host,
        // no countdown is running, at least two players are present and every one is ready.
        await RefreshLobbyAsync();
        if (currentLobby == null || !snapshot.IsHost || snapshot.IsCountingDown || snapshot.Players.Count < 2 || !snapshot.AllPlayersReady)
        {
            return;
        }

        // Set outside RunBusyAsync so IsMatchStartLocked holds for the whole start, including the
        // relay allocation. If RunBusyAsync is already busy it returns at once and the flag clears
        // again.
        startGameInFlight = true;
        try
        {
            await RunBusyAsync(BeginMatchStartAsync);
        }
        finally
        {
            startGameInFlight = false;
        }
    }

    private async Task BeginMatchStartAsync()
    {
        var sessionVersion = lobbySessionVersion;
        // One relay connection for each guest; the host runs the server on the allocation itself.
        var allocation = await RelayService.Instance.CreateAllocationAsync(MaxPlayers - 1);
        var relayJoinCode = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);
        // A leave during the relay awaits bumps the session counter, and the allocation is then
        // abandoned before any host is started.
        if (sessionVersion != lobbySessionVersion || currentLobby == null)
        {
            return;
        }

        var networkManager = EnsureNetworkManager();
        var transport = networkManager.GetComponent<UnityTransport>();
        // Relay data uses the dtls connection type, the same as in JoinRelayAndLoadAsync.
        transport.SetRelayServerData(AllocationUtils.ToRelayServerData(allocation, "dtls"));

        // The host starts before the lobby announces the countdown, so a relay server exists when
        // guests act on the join code.
        if (!networkManager.StartHost())
        {
            throw new InvalidOperationException("NetworkManager failed to start host.");
        }

        // The guests read the relay code and the start stamp from the lobby on their next poll.
        var startAtUnixMs = GetCurrentUnixMs();
        currentLobby = await LobbyService.Instance.UpdateLobbyAsync(currentLobby.Id, new UpdateLobbyOptions
        {
            Data = new Dictionary<string, DataObject>
            {
                [RoomStateKey] = new DataObject(
                    DataObject.VisibilityOptions.Public,
                    CountdownState),
                [RelayJoinCodeKey] = new DataObject(
                    DataObject.VisibilityOptions.Public,
                    relayJoinCode),
                [StartAtUnixMsKey] = new DataObject(
                    DataObject.VisibilityOptions.Public,
                    startAtUnixMs.ToString(System.Globalization.CultureInfo.InvariantCulture))
            }
        });

        // The host's countdown runs from the moment it wrote the stamp.
        SetLocalStartCountdown(currentLobby.Id, startAtUnixMs, Time.unscaledTime + StartCountdownSeconds);
        // ResolveLocalStartReadyAtRealtime finds the cached lobby id and stamp set just above and
        // keeps the host's deadline instead of computing a new one.
        ApplyLobbySnapshot(currentLobby);

        // CheckCountdownProgress loads the battle scene when the host's deadline passes.
        FillOnlineMatchRuntime(true);
    }

    /// <summary>
    /// Copies the current snapshot into OnlineMatchRuntime for the battle scene, with players in
    /// snapshot order (effective host first), plus the local player id.
    /// </summary>
    private void FillOnlineMatchRuntime(bool isHost)
    {
        OnlineMatchRuntime.HasPendingOnlineMatch = true;
        OnlineMatchRuntime.IsHost = isHost;
        OnlineMatchRuntime.LobbyId = currentLobby?.Id ?? string.Empty;
        OnlineMatchRuntime.RoomCode = snapshot.RoomCode;
        OnlineMatchRuntime.RoundCount = snapshot.RoundCount;
        OnlineMatchRuntime.IsDebugLoadoutEnabled = snapshot.IsDebugLoadoutEnabled;
        OnlineMatchRuntime.SetPlayers(
            snapshot.Players.Select(player => new OnlineMatchRuntime.PlayerInfo(
                player.PlayerId,
                player.DisplayName,
                player.ColorIndex)),
            AuthenticationService.Instance.PlayerId);
    }

    /// <summary>
    /// Serialises user actions. A call made while another is running is dropped without an error.
    /// Each call starts with an empty error, and exceptions become the LastError text rather than
    /// propagating.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        SetError(string.Empty);
        try
        {
            await action();
        }
        catch (LobbyServiceException exception)
        {
            SetError($"{exception.Reason}: {exception}");
        }
        catch (RelayServiceException exception)
        {
            SetError($"{exception.Reason}: {exception}");
        }
        catch (Exception exception)
        {
            SetError($"{exception}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// In-flight flags and the countdown cache are reset before the service calls, so the start
    /// lock is released even if those calls fail.
    /// </summary>
    private async Task LeaveRoomInternalAsync()
    {
        startJoinInFlight = false;
        hostLoadInFlight = false;
        startGameInFlight = false;
        originalHostMismatchSince = -1f;
        ResetLocalStartCountdown();
        lobbySessionVersion += 1;

        if (currentLobby != null)
        {
            try
            {
                // A host deletes the lobby and a guest removes itself. Errors are ignored so local
                // state is always cleared.
                if (snapshot.IsHost)
                {
                    await LobbyService.Instance.DeleteLobbyAsync(currentLobby.Id);
                }
                else
                {
                    await LobbyService.Instance.RemovePlayerAsync(
                        currentLobby.Id,
                        AuthenticationService.Instance.PlayerId);
                }
            }
            catch
            {
            }
        }

        // Unlike the locally cleaning paths, this one does not shut down the NetworkManager.
        currentLobby = null;
        snapshot = OnlineRoomSnapshot.Empty;
        NotifySnapshotChanged();
        OnlineMatchRuntime.Reset();
    }

    /// <summary>
    /// Fire-and-forget helpers used after local state is already cleared, so any failure is
    /// ignored.
    /// </summary>
    private static async Task RemovePlayerSilentlyAsync(string lobbyId, string playerId)
    {
        try
        {
            await LobbyService.Instance.RemovePlayerAsync(lobbyId, playerId);
        }
        catch
        {
        }
    }

    private static async Task DeleteLobbySilentlyAsync(string lobbyId)
    {
        try
        {
            await LobbyService.Instance.DeleteLobbyAsync(lobbyId);
        }
        catch
        {
        }
    }

    private async Task SendHeartbeatAsync()
    {
        if (currentLobby == null || !snapshot.IsHost)
        {
            return;
        }

        try
        {
            await LobbyService.Instance.SendHeartbeatPingAsync(currentLobby.Id);
        }
        catch (Exception exception)
        {
            SetError($"Heartbeat failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Polls the lobby and applies it. The lobby id and session counter are captured first so a
    /// reply for a room left during the await is dropped.
    /// </summary>
    private async Task RefreshLobbyAsync()
    {
        if (currentLobby == null)
        {
            return;
        }

        var sessionVersion = lobbySessionVersion;
        var lobbyId = currentLobby.Id;

        try
        {
            var refreshedLobby = await LobbyService.Instance.GetLobbyAsync(lobbyId);
            if (sessionVersion != lobbySessionVersion || currentLobby == null || currentLobby.Id != lobbyId)
            {
                return;
            }

            currentLobby = refreshedLobby;
            ApplyLobbySnapshot(currentLobby);

            // A guest joins the relay once the local countdown has ended and a relay code is
            // present. startJoinInFlight prevents a second join from here or from
            // CheckCountdownProgress.
            if (!snapshot.IsHost && HasStartTimeArrived(snapshot) && !string.IsNullOrEmpty(snapshot.RelayJoinCode) && !startJoinInFlight)
            {
                startJoinInFlight = true;
                await JoinRelayAndLoadAsync(snapshot.RelayJoinCode, sessionVersion);
            }
        }
        catch (Exception exception)
        {
            // Errors from an older session are ignored.
            if (sessionVersion != lobbySessionVersion)
            {
                return;
            }

            // A missing lobby, a removed player or a forbidden response means the room is no
            // longer usable, so the service returns to the title scene instead of reporting an
            // error.
            if (IsLobbyClosedOrLocalPlayerRemoved(exception))
            {
                ReturnToTitleAfterOnlineClosed();
                return;
            }

            SetError($"Lobby refresh failed: {exception}");
        }
    }

    public void ReturnToTitleAfterOnlineClosed()
    {
        // Repeated triggers, such as several failing polls, start the routine only once until it
        // finishes.
        if (returnToTitleInFlight)
        {
            return;
        }

        StartCoroutine(ReturnToTitleAfterOnlineClosedRoutine());
    }

    /// <summary>
    /// Clears all room state at once, shuts down networking with its queue discarded, waits one
    /// frame and then loads the Top scene if it is not already active. Calls that take over half a
    /// second are logged as warnings.
    /// </summary>
    private IEnumerator ReturnToTitleAfterOnlineClosedRoutine()
    {
        returnToTitleInFlight = true;
        startJoinInFlight = false;
        hostLoadInFlight = false;
        startGameInFlight = false;
        originalHostMismatchSince = -1f;
        ResetLocalStartCountdown();
        lobbySessionVersion += 1;
        currentLobby = null;
        snapshot = OnlineRoomSnapshot.Empty;
        NotifySnapshotChanged();
        OnlineMatchRuntime.Reset();

        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening)
        {
            var shutdownStartedAt = Time.realtimeSinceStartup;
            NetworkManager.Singleton.Shutdown(true);
            var shutdownElapsed = Time.realtimeSinceStartup - shutdownStartedAt;
            if (shutdownElapsed > 0.5f)
            {
                Debug.LogWarning($"[OnlineReturn] Remote shutdown request took {shutdownElapsed:F2}s");
            }
            // The one-frame wait runs only when a shutdown happened, so the scene load comes after
            // the shutdown frame.
            yield return null;
        }

        if (SceneManager.GetActiveScene().name != "Top")
        {
            var loadStartedAt = Time.realtimeSinceStartup;
            SceneManager.LoadScene("Top");
            var loadElapsed = Time.realtimeSinceStartup - loadStartedAt;
            if (loadElapsed > 0.5f)
            {
                Debug.LogWarning($"[OnlineReturn] Top scene request took {loadElapsed:F2}s");
            }
        }

        // The flag is cleared only after the scene request, so ForgetCompletedMatchLocally stays a
        // no-op during the routine.
        returnToTitleInFlight = false;
    }

    /// <summary>
    /// Guest side of the start. It joins the relay allocation, starts the Netcode client, fills the
    /// match runtime and loads the battle scene, checking the session counter after each step that
    /// can be interrupted.
    /// </summary>
    private async Task JoinRelayAndLoadAsync(string relayJoinCode, int sessionVersion)
    {
        try
        {
            var allocation = await RelayService.Instance.JoinAllocationAsync(relayJoinCode);
            if (sessionVersion != lobbySessionVersion || currentLobby == null)
            {
                return;
            }

            var networkManager = EnsureNetworkManager();
            var transport = networkManager.GetComponent<UnityTransport>();
            transport.SetRelayServerData(AllocationUtils.ToRelayServerData(allocation, "dtls"));

            if (!networkManager.StartClient())
            {
                throw new InvalidOperationException("NetworkManager failed to start client.");
            }

            // A leave during StartClient shuts the client down again rather than leaving it
            // connected.
            if (sessionVersion != lobbySessionVersion || currentLobby == null)
            {
                networkManager.Shutdown();
                return;
            }

            FillOnlineMatchRuntime(false);

            // A leave during FillOnlineMatchRuntime undoes both the runtime fill and the client.
            if (sessionVersion != lobbySessionVersion || currentLobby == null)
            {
                OnlineMatchRuntime.Reset();
                networkManager.Shutdown();
                return;
            }

            // On success startJoinInFlight stays true, so later polls of the same countdown do not
            // join again.
            SceneManager.LoadScene("Dralalin");
        }
        catch (Exception exception)
        {
            if (sessionVersion != lobbySessionVersion)
            {
                return;
            }

            // Clearing the flag lets the next poll or the next Update retry the join with the same
            // relay code.
            startJoinInFlight = false;
            SetError($"Relay join failed: {exception}");
        }
    }

    /// <summary>
    /// Converts raw lobby data into a snapshot. It can instead return to title, or, during a host
    /// mismatch grace period, return without changing the snapshot at all.
    /// </summary>
    private void ApplyLobbySnapshot(Lobby lobby)
    {
        if (lobby == null)
        {
            snapshot = OnlineRoomSnapshot.Empty;
            NotifySnapshotChanged();
            return;
        }

        var localPlayerId = AuthenticationService.Instance.PlayerId;
        var localPlayerExists = lobby.Players.Any(player => player.Id == localPlayerId);
        // Being absent from the player list of the current lobby means this client was removed.
        if (!localPlayerExists && currentLobby != null && currentLobby.Id == lobby.Id)
        {
            ReturnToTitleAfterOnlineClosed();
            return;
        }

        // Missing or unparsable values fall back to 3 rounds, revision 1 and stamp 0.
        // ReadLobbyData yields empty for missing keys, and ParseInt rejects empty.
        var roundCount = ParseInt(ReadLobbyData(lobby, RoundCountKey), 3);
        var isDebugLoadoutEnabled = string.Equals(ReadLobbyData(lobby, DebugLoadoutKey), bool.TrueString, StringComparison.OrdinalIgnoreCase);
        var readyRevision = ParseInt(ReadLobbyData(lobby, ReadyRevisionKey), 1);
        var state = ReadLobbyData(lobby, RoomStateKey);
        var relayJoinCode = ReadLobbyData(lobby, RelayJoinCodeKey);
        var originalHostId = ReadLobbyData(lobby, OriginalHostIdKey);
        var startAtUnixMs = ParseLong(ReadLobbyData(lobby, StartAtUnixMsKey), 0);
        var localStartReadyAtRealtime = ResolveLocalStartReadyAtRealtime(lobby.Id, state, startAtUnixMs);
        // A mismatch means the service's host is no longer the player who created the room, for
        // example after migration when the creator left.
        var hostMismatch = !string.IsNullOrEmpty(originalHostId) && lobby.HostId != originalHostId;
        // Once a start is underway (a start state, a relay code or a stamp), the creator stays the
        // effective host despite a mismatch, because it runs the relay host.
        var canPromoteOriginalHost =
            string.Equals(state, CountdownState, StringComparison.Ordinal) ||
            string.Equals(state, StartingState, StringComparison.Ordinal) ||
            !string.IsNullOrEmpty(relayJoinCode) ||
            startAtUnixMs > 0;
        // Outside a start, a mismatch is tolerated for 6 seconds. For example, first seen at t=10
        // it is recorded and ignored, and polls at t=11.5 and 13 return early. At a poll at t=16
        // or later, the new host deletes the lobby and everyone returns to title.
        if (hostMismatch && !canPromoteOriginalHost)
        {
            if (originalHostMismatchSince < 0f)
            {
                originalHostMismatchSince = Time.unscaledTime;
                return;
            }

            if (Time.unscaledTime - originalHostMismatchSince < HostMismatchGraceSeconds)
            {
                return;
            }

            if (lobby.HostId == localPlayerId)
            {
                _ = DeleteLobbySilentlyAsync(lobby.Id);
            }

            ReturnToTitleAfterOnlineClosed();
            return;
        }

        // Any poll without a blocking mismatch resets the grace timer.
        originalHostMismatchSince = -1f;
        var effectiveHostId = hostMismatch && canPromoteOriginalHost ? originalHostId : lobby.HostId;

        // The effective host is listed first and the others by join time. That position sets the
        // default name number: index 0 gives DUKE1.
        var orderedPlayers = lobby.Players
            .OrderBy(player => player.Id == effectiveHostId ? 0 : 1)
            .ThenBy(player => player.Joined)
            .ToList();

        var players = new List<OnlinePlayerSnapshot>(orderedPlayers.Count);
        for (var i = 0; i < orderedPlayers.Count; i++)
        {
            var player = orderedPlayers[i];
            var colorIndex = ParseInt(ReadPlayerData(player, SelectedColorKey), -1);
            var lobbyName = ReadPlayerData(player, DisplayNameKey);
            var displayName = lobbyName;
            var playerReadyRevision = ParseInt(ReadPlayerData(player, ReadyRevisionKey), 0);
            // The flag must be "True" (case-insensitive) and carry the lobby's revision. A freshly
            // joined player has revision 0 against the lobby's 1 and counts as not ready.
            var isReady =
                string.Equals(ReadPlayerData(player, ReadyKey), bool.TrueString, StringComparison.OrdinalIgnoreCase) &&
                playerReadyRevision == readyRevision;
            if (string.IsNullOrEmpty(displayName))
            {
                displayName = BuildDefaultDisplayName(i);
            }

            // If the stored name is empty or the legacy default, the local player takes the
            // positional default and writes it to the lobby. The in-flight flag keeps repeated
            // polls from sending overlapping updates.
            if (player.Id == localPlayerId && ShouldReplaceAutoDisplayName(lobbyName))
            {
                localDisplayName = displayName;
                if (!defaultNameUpdateInFlight)
                {
                    _ = SetDefaultDisplayNameSilentlyAsync(displayName);
                }
            }

            players.Add(new OnlinePlayerSnapshot(
                player.Id,
                displayName,
                colorIndex,
                isReady,
                effectiveHostId == player.Id,
                player.Id == localPlayerId));
        }

        // IsHost follows the effective host, so during a start the creator keeps host duties even
        // after migration.
        snapshot = new OnlineRoomSnapshot(
            lobby.Id,
            ResolveDisplayRoomCode(lobby),
            effectiveHostId == localPlayerId,
            roundCount,
            isDebugLoadoutEnabled,
            readyRevision,
            state,
            relayJoinCode,
            startAtUnixMs,
            localStartReadyAtRealtime,
            players);
        NotifySnapshotChanged();
    }

    /// <summary>
    /// The four listed Lobby reasons count as the room being gone for this player. Any other
    /// exception type or reason is treated as a transient failure.
    /// </summary>
    private static bool IsLobbyClosedOrLocalPlayerRemoved(Exception exception)
    {
        if (exception is not LobbyServiceException lobbyException)
        {
            return false;
        }

        return
            lobbyException.Reason == LobbyExceptionReason.LobbyNotFound ||
            lobbyException.Reason == LobbyExceptionReason.PlayerNotFound ||
            lobbyException.Reason == LobbyExceptionReason.Forbidden ||
            lobbyException.Reason == LobbyExceptionReason.EntityNotFound;
    }

    /// <summary>
    /// Runs outside RunBusyAsync so it does not block user actions. Errors are reported but do not
    /// affect the snapshot.
    /// </summary>
    private async Task SetDefaultDisplayNameSilentlyAsync(string displayName)
    {
        defaultNameUpdateInFlight = true;
        try
        {
            if (currentLobby == null)
            {
                return;
            }

            await UpdateLocalPlayerAsync(displayName: displayName);
            if (currentLobby != null)
            {
                await RefreshLobbyAsync();
            }
        }
        catch (Exception exception)
        {
            SetError($"Default name update failed: {exception.Message}");
        }
        finally
        {
            defaultNameUpdateInFlight = false;
        }
    }

    private void SetError(string message)
    {
        LastError = message ?? string.Empty;
        ErrorChanged?.Invoke(LastError);
    }

    /// <summary>
    /// The start lock is released once either of these scenes is active.
    /// </summary>
    private static bool IsOnlineBattleSceneLoaded()
    {
        var sceneName = SceneManager.GetActiveScene().name;
        return sceneName == "Dralalin" || sceneName == "Buttle";
    }

    private static bool IsStartState(string state)
    {
        return string.Equals(state, CountdownState, StringComparison.Ordinal) ||
               string.Equals(state, StartingState, StringComparison.Ordinal);
    }

    /// <summary>
    /// Uses the last snapshot. The local player's own colour and colours held by players who are
    /// not ready do not count as taken.
    /// </summary>
    private bool IsColorTakenByReadyPlayer(int colorIndex)
    {
        return snapshot.Players.Any(player =>
            player.IsReady &&
            player.ColorIndex == colorIndex &&
            !player.IsLocal);
    }

    private void NotifySnapshotChanged()
    {
        SnapshotChanged?.Invoke(snapshot);
    }

    /// <summary>
    /// Called every frame. When the local deadline passes, the host loads the battle scene once and
    /// a guest starts the relay join if a code is known.
    /// </summary>
    private void CheckCountdownProgress()
    {
        if (!HasStartTimeArrived(snapshot))
        {
            return;
        }

        if (snapshot.IsHost)
        {
            if (hostLoadInFlight)
            {
                return;
            }

            hostLoadInFlight = true;
            SceneManager.LoadScene("Dralalin");
        }
        else if (!string.IsNullOrEmpty(snapshot.RelayJoinCode) && !startJoinInFlight)
        {
            startJoinInFlight = true;
            _ = JoinRelayAndLoadAsync(snapshot.RelayJoinCode, lobbySessionVersion);
        }
    }

    /// <summary>
    /// All four conditions must hold, so a stamp of 0 or a deadline of -1 never counts as arrived.
    /// </summary>
    private static bool HasStartTimeArrived(OnlineRoomSnapshot roomSnapshot)
    {
        return IsStartState(roomSnapshot.State) &&
               roomSnapshot.StartAtUnixMs > 0 &&
               roomSnapshot.LocalStartReadyAtRealtime >= 0f &&
               Time.unscaledTime >= roomSnapshot.LocalStartReadyAtRealtime;
    }

    /// <summary>
    /// The lobby's start stamp serves only as an identity, not as a clock. The first time a client
    /// sees a new lobby id and stamp pair, it sets its deadline to its own unscaled time plus 5
    /// seconds, and later polls reuse that deadline. A guest that polls 1.2 s after the host's
    /// write therefore ends its countdown about 1.2 s later than the host.
    /// </summary>
    private float ResolveLocalStartReadyAtRealtime(string lobbyId, string state, long startAtUnixMs)
    {
        if (!IsStartState(state) || startAtUnixMs <= 0)
        {
            // Leaving a start state clears the cache, so a later start with the same stamp still
            // gets a fresh deadline.
            ResetLocalStartCountdown();
            return -1f;
        }

        if (string.Equals(startCountdownLobbyId, lobbyId, StringComparison.Ordinal) &&
            startCountdownSourceUnixMs == startAtUnixMs &&
            startCountdownReadyAtRealtime >= 0f)
        {
            return startCountdownReadyAtRealtime;
        }

        startCountdownLobbyId = lobbyId ?? string.Empty;
        startCountdownSourceUnixMs = startAtUnixMs;
        startCountdownReadyAtRealtime = Time.unscaledTime + StartCountdownSeconds;
        return startCountdownReadyAtRealtime;
    }

    private void SetLocalStartCountdown(string lobbyId, long startAtUnixMs, float readyAtRealtime)
    {
        startCountdownLobbyId = lobbyId ?? string.Empty;
        startCountdownSourceUnixMs = startAtUnixMs;
        startCountdownReadyAtRealtime = readyAtRealtime;
    }

    private void ResetLocalStartCountdown()
    {
        startCountdownReadyAtRealtime = -1f;
        startCountdownLobbyId = string.Empty;
        startCountdownSourceUnixMs = 0L;
    }

    /// <summary>
    /// Entry data for create and join: the current local name, not ready, revision 0, and a colour
    /// only when one is given. Member visibility limits the values to lobby members.
    /// </summary>
    private Player BuildLobbyPlayer(int? colorIndex)
    {
        var data = new Dictionary<string, PlayerDataObject>
        {
            [DisplayNameKey] = new PlayerDataObject(
                PlayerDataObject.VisibilityOptions.Member,
                localDisplayName ?? string.Empty),
            [ReadyKey] = new PlayerDataObject(
                PlayerDataObject.VisibilityOptions.Member,
                bool.FalseString),
            [ReadyRevisionKey] = new PlayerDataObject(
                PlayerDataObject.VisibilityOptions.Member,
                "0")
        };

        if (colorIndex.HasValue)
        {
            data[SelectedColorKey] = new PlayerDataObject(
                PlayerDataObject.VisibilityOptions.Member,
                colorIndex.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        return new Player(
            id: AuthenticationService.Instance.PlayerId,
            connectionInfo: null,
            data: data);
    }

    /// <summary>
    /// Sends only the fields that are given, so other stored player values are left unchanged. A
    /// call with no arguments makes no request. It assumes currentLobby is set.
    /// </summary>
    private async Task UpdateLocalPlayerAsync(
        string displayName = null,
        int? colorIndex = null,
        bool? isReady = null,
        int? readyRevision = null)
    {
        var data = new Dictionary<string, PlayerDataObject>();

        if (displayName != null)
        {
            data[DisplayNameKey] = new PlayerDataObject(
                PlayerDataObject.VisibilityOptions.Member,
                displayName);
        }

        if (colorIndex.HasValue)
        {
            data[SelectedColorKey] = new PlayerDataObject(
                PlayerDataObject.VisibilityOptions.Member,
                colorIndex.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        if (isReady.HasValue)
        {
            data[ReadyKey] = new PlayerDataObject(
                PlayerDataObject.VisibilityOptions.Member,
                isReady.Value ? bool.TrueString : bool.FalseString);
        }

        if (readyRevision.HasValue)
        {
            data[ReadyRevisionKey] = new PlayerDataObject(
                PlayerDataObject.VisibilityOptions.Member,
                readyRevision.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        if (data.Count == 0)
        {
            return;
        }

        await LobbyService.Instance.UpdatePlayerAsync(
            currentLobby.Id,
            AuthenticationService.Instance.PlayerId,
            new UpdatePlayerOptions
            {
                Data = data
            });
    }

    /// <summary>
    /// Missing data or a missing key reads as an empty string, which the parse helpers then map to
    /// their fallback.
    /// </summary>
    private static string ReadLobbyData(Lobby lobby, string key)
    {
        return lobby.Data != null && lobby.Data.TryGetValue(key, out var value) ? value.Value : string.Empty;
    }

    private static string ReadPlayerData(Player player, string key)
    {
        return player.Data != null && player.Data.TryGetValue(key, out var value) ? value.Value : string.Empty;
    }

    /// <summary>
    /// Uses the invariant culture, matching how values are written. Empty or non-numeric input
    /// returns the fallback.
    /// </summary>
    private static int ParseInt(string value, int fallback)
    {
        return int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }

    private static long ParseLong(string value, long fallback)
    {
        return long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }

    private static long GetCurrentUnixMs()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Any other value, even whitespace, counts as a name the player chose.
    /// </summary>
    private static bool ShouldReplaceAutoDisplayName(string displayName)
    {
        return string.IsNullOrEmpty(displayName) ||
               string.Equals(displayName, LegacyDefaultDisplayName, StringComparison.Ordinal);
    }

    private static string BuildDefaultDisplayName(int playerIndex)
    {
        // The Max keeps the number at 1 or higher, so a negative index still yields DUKE1.
        return $"{DefaultDisplayNamePrefix}{Mathf.Max(1, playerIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Keeps the first four digits of the trimmed input and ignores other characters. Fewer than
    /// four digits give an empty code. For example, "12-34" gives "1234", "123456" gives "1234",
    /// and "12a" gives empty, which FindLobbyByRoomCodeAsync treats as not found.
    /// </summary>
    private static string NormalizeRoomCode(string roomCode)
    {
        if (string.IsNullOrWhiteSpace(roomCode))
        {
            return string.Empty;
        }

        var source = roomCode.Trim();
        var chars = new char[Mathf.Min(4, source.Length)];
        var length = 0;

        for (var i = 0; i < source.Length && length < chars.Length; i++)
        {
            var ch = source[i];
            if (ch >= '0' && ch <= '9')
            {
                chars[length] = ch;
                length += 1;
            }
        }

        if (length != 4)
        {
            return string.Empty;
        }

        return new string(chars);
    }

    private static string GenerateRoomCode()
    {
        // The upper bound of Range is exclusive, so codes run from 0 to 9999, and D4 pads them,
        // turning 7 into "0007".
        return UnityEngine.Random.Range(0, 10000).ToString("D4", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tries up to 20 random codes against the lobby query. If all 20 are in use, it returns a
    /// further code without checking it.
    /// </summary>
    private static async Task<string> GenerateUniqueRoomCodeAsync()
    {
        const int maxAttempts = 20;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            var roomCode = GenerateRoomCode();
            var existing = await FindLobbyByRoomCodeAsync(roomCode);
            if (existing == null)
            {
                return roomCode;
            }
        }

        return GenerateRoomCode();
    }

    private static async Task<Lobby> FindLobbyByRoomCodeAsync(string roomCode)
    {
        if (string.IsNullOrEmpty(roomCode))
        {
            return null;
        }

        // Filters on the S1 index where CreateRoomAsync stores the custom code, and takes the
        // first match only.
        var response = await LobbyService.Instance.QueryLobbiesAsync(new QueryLobbiesOptions
        {
            Count = 1,
            Filters = new List<QueryFilter>
            {
                new QueryFilter(QueryFilter.FieldOptions.S1, roomCode, QueryFilter.OpOptions.EQ)
            }
        });

        return response?.Results != null && response.Results.Count > 0 ? response.Results[0] : null;
    }

    private static string ResolveDisplayRoomCode(Lobby lobby)
    {
        var customCode = ReadLobbyData(lobby, CustomRoomCodeKey);
        // Lobbies without a custom code show the service's own lobby code instead.
        return string.IsNullOrEmpty(customCode) ? lobby.LobbyCode : customCode;
    }

    private static string LoadSavedDisplayName()
    {
        return PlayerPrefs.GetString(SavedDisplayNamePrefsKey, string.Empty).Trim();
    }

    private static void SaveLocalDisplayName(string displayName)
    {
        // A blank name removes the saved key instead of storing whitespace.
        if (string.IsNullOrWhiteSpace(displayName))
        {
            PlayerPrefs.DeleteKey(SavedDisplayNamePrefsKey);
        }
        else
        {
            PlayerPrefs.SetString(SavedDisplayNamePrefsKey, displayName.Trim());
        }

        PlayerPrefs.Save();
    }

    /// <summary>
    /// Reuses an existing NetworkManager singleton, adjusting its transport settings, or creates a
    /// persistent one with a UnityTransport that survives scene loads.
    /// </summary>
    private static NetworkManager EnsureNetworkManager()
    {
        if (NetworkManager.Singleton != null)
        {
            EnsureNetworkManagerConfigured(NetworkManager.Singleton);
            return NetworkManager.Singleton;
        }

        var networkObject = new GameObject("OnlineNetworkManager");
        DontDestroyOnLoad(networkObject);
        var transport = networkObject.AddComponent<UnityTransport>();
        var networkManager = networkObject.AddComponent<NetworkManager>();
        EnsureNetworkManagerConfigured(networkManager, transport);
        return networkManager;
    }

    private static void EnsureNetworkManagerConfigured(NetworkManager networkManager, UnityTransport transport = null)
    {
        if (networkManager == null)
        {
            throw new InvalidOperationException("NetworkManager is missing.");
        }

        // Uses the transport passed in, otherwise the one on the manager's object, and adds one if
        // none exists.
        transport = transport != null ? transport : networkManager.GetComponent<UnityTransport>();
        if (transport == null)
        {
            transport = networkManager.gameObject.AddComponent<UnityTransport>();
        }

        transport.MaxPacketQueueSize = Mathf.Max(transport.MaxPacketQueueSize, MaxPacketQueueSize);

        if (networkManager.NetworkConfig == null)
        {
            networkManager.NetworkConfig = new NetworkConfig();
        }

        // Points the config at this transport so the manager uses the same component that received
        // the relay data.
        networkManager.NetworkConfig.NetworkTransport = transport;
    }
}
