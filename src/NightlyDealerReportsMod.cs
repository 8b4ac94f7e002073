/*
 * Records completed sales by the player's hired dealers, keeps them in a per-save JSON ledger, and
 * serves totals, graphs, stock and robbery data to a phone app. OnUpdate polls once per real
 * second: it finds game types by reflection, reads the in-game clock, binds to the current save,
 * installs Harmony patches, rolls the business day, refreshes cached dealer stock and cash, and
 * posts scheduled in-app reports. Static Harmony callbacks reach this instance through _current;
 * sale hooks feed RecordSale, inventory and cash hooks mark dealers dirty, and robbery
 * prefix/postfix pairs drive a before/after comparison. Transactions build up in memory, and the
 * ledger file is written only from the game's save-complete event. The public Phone* members read
 * the ledger and the cached snapshots, and they bump _dashboardRevision whenever visible state
 * changes.
 */
using System.Globalization;
using System.Reflection;
using System.Linq;
using System.Text.Json;
using HarmonyLib;
using Il2CppInterop.Runtime;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using static NightlyDealerReports.PackageUnits;

namespace NightlyDealerReports;

public sealed partial class NightlyDealerReportsMod : MelonMod
{
    /// <summary>
    /// Static instance pointer used by every static Harmony patch method, since patch methods
    /// cannot capture instance state. It is set at initialization and cleared on deinitialization
    /// only while it still points at this instance.
    /// </summary>
    private static NightlyDealerReportsMod? _current;

    public static NightlyDealerReportsMod? Current => _current;
    /// <summary>
    /// Incremented by every mutation the dashboard can show (sales, notices, stock signatures,
    /// settings). A reader can compare it against a value it saw earlier to decide whether anything
    /// visible changed.
    /// </summary>
    public int DashboardRevision => _dashboardRevision;

    /// <summary>
    /// Single Harmony instance, so UnpatchSelf in TryInstallHooks removes every patch this mod made
    /// and nothing else.
    /// </summary>
    private HarmonyLib.Harmony? _harmony;
    /// <summary>
    /// Diagnostic counters shown verbatim by PhoneDiagnosticCounts; they count callbacks and stored
    /// sales, not unique deals.
    /// </summary>
    private int _contractCompleteSignals;
    private int _dealerCompleteSignals;
    private int _recordedSales;
    /// <summary>
    /// Game types resolved by exact name through FindType. Each stays null until the game assembly
    /// exposes it, and ResolveReportingTypes retries every five seconds.
    /// </summary>
    private Type? _contractType;
    private Type? _dealerType;
    private Type? _timeType;
    private Type? _loadType;
    private Type? _saveType;
    /// <summary>
    /// _hooksInstalled becomes true after the sale patches succeed; _hookFailed stops any further
    /// sale-hook attempts for the rest of the process after a patch exception.
    /// </summary>
    private bool _hooksInstalled;
    private bool _hookFailed;
    /// <summary>
    /// True once some ledger is in place, whether backed by a file or session-only; nearly all
    /// recording, reconciling and reporting is gated on it.
    /// </summary>
    private bool _hasSave;
    /// <summary>
    /// Keys of sales already in the current ledger. The contract postfix and the dealer postfix can
    /// both reach RecordSale for one deal, and this set stops the second call. It is rebuilt from
    /// the ledger's sales whenever a ledger is loaded or restored.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    /// <summary>
    /// Contract object and resolved buyer name captured per dealer key in the Dealer.CompletedDeal
    /// prefix, then taken and removed by the postfix of the same call.
    /// </summary>
    private readonly Dictionary<string, object?> _dealerContractsAtCompletion = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _dealerBuyerNamesAtCompletion = new(StringComparer.Ordinal);
    private string _lastTrackingEvent = "Waiting for a completed dealer sale.";
    /// <summary>
    /// Copied from settings at initialization and on every tracking toggle; sale hooks are
    /// installed only while this and the setting are both true.
    /// </summary>
    private bool _trackingArmedThisSession;

    /// <summary>
    /// Settings start as defaults and are replaced by LoadSettings from config.json when that file
    /// exists.
    /// </summary>
    private Settings _settings = new();
    /// <summary>
    /// Schema 2 is the only ledger layout EnterSave keeps; any other stored version is retired to a
    /// backup and replaced with a fresh ledger.
    /// </summary>
    private Ledger _ledger = new() { SchemaVersion = 2 };
    private string _folder = "";
    private string _ledgerFile = "";
    /// <summary>
    /// Shared by settings and ledger serialization: indented output and case-insensitive property
    /// matching when reading.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// One-shot flags that limit each unavailable-API warning to a single log line per process.
    /// </summary>
    private bool _timeWarning, _stockWarning, _cashWarning, _notificationApiWarning;
    /// <summary>
    /// When non-blank, this overrides _lastScheduleEvent in PhoneNotice; phone actions set it to
    /// confirm what they changed.
    /// </summary>
    private string _panelNotice = "";
    private string _lastScheduleEvent = "No automatic delivery checked yet.";
    /// <summary>
    /// Ledger lives only in RAM because no save identity was verified; SaveLedger refuses to write
    /// while this is true.
    /// </summary>
    private bool _sessionOnlyLedger;
    /// <summary>
    /// Set by EnterSave so that the first clock observation after a load goes through
    /// AdvanceBusinessDayAfterLoad instead of the normal advance rule.
    /// </summary>
    private bool _awaitingFirstSaveClock;
    /// <summary>
    /// Native save events and the converted callbacks are kept so that RemoveListener can be given
    /// the same delegate instance that was added.
    /// </summary>
    private UnityEngine.Events.UnityEvent? _nativeSaveStarted;
    private UnityEngine.Events.UnityEvent? _nativeSaveCompleted;
    private UnityEngine.Events.UnityAction? _nativeSaveStartCallback;
    private UnityEngine.Events.UnityAction? _nativeSaveCompleteCallback;
    /// <summary>
    /// Millisecond deadlines against Environment.TickCount64 that throttle retries; each one is
    /// pushed forward before its attempt runs.
    /// </summary>
    private long _nextNativeSaveAttachAttemptMs;
    /// <summary>
    /// Raised only inside OnNativeSaveCompleted; SaveLedger returns false whenever it is down, so
    /// no other path writes the file.
    /// </summary>
    private bool _checkpointInProgress;
    /// <summary>
    /// Counts successful checkpoints for the log line only; it wraps silently.
    /// </summary>
    private int _nativeSaveSequence;
    private long _nextSessionAttachAttemptMs;
    private long _nextPollMs;
    private long _nextTypeResolveMs;
    private long _nextHookAttemptMs;
    /// <summary>
    /// Set before the inventory and cash hook attempt starts, so the attempt runs once; it is
    /// cleared again only when TryInstallHooks unpatches everything.
    /// </summary>
    private bool _inventoryHooksAttempted;
    /// <summary>
    /// True when at least one ItemSlot mutation patch succeeded; without one, RememberDealerSlot
    /// skips filling the slot-owner map.
    /// </summary>
    private bool _slotMutationHookActive;
    private bool _robberyHookInstalled;
    private long _nextRobberyHookAttemptMs;
    /// <summary>
    /// Countdown of full reconciles that follow a robbery attempt, and the tick time before which
    /// the next pass may not run.
    /// </summary>
    private int _robberyReconcilePasses;
    private long _robberyReconcileAfterMs;

    /// <summary>
    /// Last stock and cash read for one dealer. Signature is a text rendering of the stock entries,
    /// reliability and warnings; ReconcileDealerSnapshots compares it with the new rendering to
    /// decide whether the dashboard changed.
    /// </summary>
    private sealed class CachedDealerState
    {
        /// <summary>
        /// Defaults to unreliable, so a dealer that was never read cannot trigger low-stock
        /// notices.
        /// </summary>
        public DealerInventorySnapshot Stock = new() { Reliable = false };
        public string Cash = "Dealer cash unavailable";
        public string Signature = "";
    }

    /// <summary>
    /// Cached dealer state keyed by DealerKey. Dealers that are no longer listed are pruned only on
    /// a full reconcile.
    /// </summary>
    private readonly Dictionary<string, CachedDealerState> _dealerStates = new(StringComparer.Ordinal);
    /// <summary>
    /// Dealers whose inventory or cash hooks fired since the last reconcile; a partial reconcile
    /// reads just these plus dealers with no cache entry.
    /// </summary>
    private readonly HashSet<string> _dirtyDealers = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps an item slot's native IL2CPP pointer to the dealer that owns it, so a slot mutation can
    /// be attributed to a dealer. ReadStock fills it and a full reconcile clears it first.
    /// </summary>
    private readonly Dictionary<long, string> _dealerSlotOwners = new();
    /// <summary>
    /// int.MinValue means no half-hour bucket has run yet, so the first valid bucket always forces
    /// a full reconcile.
    /// </summary>
    private int _lastReconcileBucket = int.MinValue;
    /// <summary>
    /// Last clock seen by OnUpdate; -1 guarantees the next reading counts as a change.
    /// </summary>
    private int _lastClockRawDay = -1, _lastClockHhmm = -1;
    /// <summary>
    /// Slot, business day and cadence of the last scheduled report evaluation; a difference in any
    /// of them allows PostAppReports to run again.
    /// </summary>
    private int _lastCheckedSlot = int.MinValue, _lastCheckedBusinessDay = -1, _lastCheckedCadence = -1;
    /// <summary>
    /// Product icons captured at robbery time, keyed by robbery id. They are held only in memory
    /// and are lost on day rollover or save change.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, Sprite?>> _robberySprites = new(StringComparer.Ordinal);

    /// <summary>
    /// State carried from the robbery prefix to FinalizeRobberyCapture: the sale count and clock at
    /// capture plus the target dealer's cash and per-product units before the attempt.
    /// </summary>
    private bool _robberyCaptureValid;
    private int _robberyInitialSaleCount;
    private int _robberyCaptureDay;
    private int _robberyCaptureTime;
    private readonly Dictionary<string, decimal> _robberyCashBefore = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, int>> _robberyStockBefore = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, Sprite?>> _robberyStockSprites = new(StringComparer.Ordinal);
    private string _robberyTargetKey = "";
    /// <summary>
    /// Backing field for DashboardRevision; it only ever increments.
    /// </summary>
    private int _dashboardRevision;
    /// <summary>
    /// Ensures the missing TryRobDealer warning is logged once even though the install is retried
    /// every 30 seconds.
    /// </summary>
    private bool _robberyHookMissingLogged;

    public override void OnInitializeMelon()
    {
        // Assigned before anything else so patches installed later can find this instance.
        _current = this;
        // The mod folder under MelonLoader's UserData holds config.json and one ledger file per
        // save fingerprint.
        _folder = Path.Combine(MelonEnvironment.UserDataDirectory, "NightlyDealerReports");
        Directory.CreateDirectory(_folder);
        LoadSettings();
        // Tracking is armed for this session only if the stored preference is on.
        _trackingArmedThisSession = _settings.TrackingEnabled;
        // Patches are not applied here; OnUpdate installs them once the game types and a save
        // exist.
        _harmony = new HarmonyLib.Harmony("io.nightlydealerreports.schedulei");
        MelonLogger.Msg("DealerReports 2.8.10 started: cached dealer snapshots, 30-minute reconciliation and quiet scheduler.");
    }

    public override void OnUpdate()
    {
        try
        {
            // Runs every frame, before the one-second throttle, so phone app transitions animate
            // smoothly. Exceptions are swallowed so a UI failure cannot stop the polling below.
            DealerReportsPhoneApp.Active?.TickTransition();
        }
        catch
        {
        }

        // Gates all the remaining work to at most once per real second, whatever the frame rate.
        long now = Environment.TickCount64;
        if (now < _nextPollMs) return;
        _nextPollMs = now + 1000;
        try
        {
            // Type lookup scans every loaded assembly, so it is limited to every five seconds;
            // found types are kept.
            if (now >= _nextTypeResolveMs)
            {
                ResolveReportingTypes();
                _nextTypeResolveMs = now + 5000;
            }
            // Without a readable clock there is no world to report on, so save binding, hooks and
            // scheduling all wait.
            if (!TryGetGameTime(out int rawDay, out int hhmm))
            {
                NoteScheduleStatus("Waiting for the in-game clock / playable world.");
                RefreshPhoneIfNeeded();
                return;
            }
            // Rebinds to SaveManager.onSaveComplete at most every five seconds; the method returns
            // early when the same native event is already bound.
            if (now >= _nextNativeSaveAttachAttemptMs)
            {
                _nextNativeSaveAttachAttemptMs = now + 5000;
                TryAttachNativeSaveEvents();
            }
            // Binds to the loaded save, or falls back to a session-only ledger, as soon as the
            // clock is readable.
            if (!_hasSave) AttachToLoadedSession();
            // A spawned world can be observed before LoadManager supplies save
            // identity. Recheck only while RAM-only; never merges across saves.
            if (_sessionOnlyLedger && now >= _nextSessionAttachAttemptMs)
            {
                // Session-only mode retries every ten seconds to find a real save identity and
                // adopt its file.
                _nextSessionAttachAttemptMs = now + 10000;
                TryUpgradeSessionOnlyLedger();
            }
            if (!_hasSave)
            {
                NoteScheduleStatus("Waiting for the current save or session ledger.");
                RefreshPhoneIfNeeded();
                return;
            }

            // Sale hooks install only while tracking is on and armed, none are installed yet, and
            // no earlier attempt threw.
            if (_settings.TrackingEnabled && _trackingArmedThisSession && !_hooksInstalled && !_hookFailed && now >= _nextHookAttemptMs)
            {
                _nextHookAttemptMs = now + 5000;
                TryInstallHooks();
            }
            // With tracking on, the inventory and cash hooks wait until the sale-hook attempt has
            // succeeded or failed, because a successful TryInstallHooks installs them itself. With
            // tracking off they install on their own once the Dealer type is known.
            if (!_inventoryHooksAttempted && _dealerType != null
                && (!_settings.TrackingEnabled || _hooksInstalled || _hookFailed))
            {
                TryInstallInventoryAndCashHooks();
            }
            // The robbery patch is retried every 30 seconds until it succeeds, because
            // TryRobDealer may appear later or the save may not be ready yet.
            if (!_robberyHookInstalled && now >= _nextRobberyHookAttemptMs)
            {
                _nextRobberyHookAttemptMs = now + 30000;
                TryInstallRobberyHook();
            }
            // Day rollover logic runs only when the day or the hhmm reading actually changed since
            // the last poll.
            bool clockChanged = rawDay != _lastClockRawDay || hhmm != _lastClockHhmm;
            if (clockChanged)
            {
                ObserveBusinessTime(rawDay, hhmm);
                _lastClockRawDay = rawDay;
                _lastClockHhmm = hhmm;
            }

            // A negative bucket means no reconcile bucket applies at this clock reading; a
            // non-negative one forces a full reconcile once per distinct value.
            int bucket = HalfHourSchedule.ReconcileBucket(_ledger.BusinessDayId, hhmm);
            bool bucketDue = bucket >= 0 && bucket != _lastReconcileBucket;
            // After AfterCartelRobberyAttempt sets four passes with a 1.5 s first delay, passes
            // fire at about 1.5, 4.5, 7.5 and 10.5 s, each rounded up to a one-second poll. The
            // fourth pass finalizes the capture before its own full reconcile runs.
            bool robberyDue = _robberyReconcilePasses > 0 && now >= _robberyReconcileAfterMs;
            if (robberyDue)
            {
                _robberyReconcilePasses--;
                _robberyReconcileAfterMs = now + 3000;
                if (_robberyReconcilePasses == 0) FinalizeRobberyCapture();
            }
            // A full reconcile re-reads every dealer. Otherwise only dealers marked dirty by hooks
            // are re-read, and nothing is read when none are dirty.
            if (bucketDue || robberyDue)
            {
                if (bucketDue) _lastReconcileBucket = bucket;
                ReconcileDealerSnapshots(full: true);
            }
            else if (_dirtyDealers.Count > 0)
            {
                ReconcileDealerSnapshots(full: false);
            }

            // With clock reports off, status and phone still refresh, but no slot is evaluated or
            // delivered.
            if (!_settings.ClockReportsEnabled)
            {
                NoteScheduleStatus("Scheduled in-app reports are OFF.");
                RefreshPhoneIfNeeded();
                return;
            }
            // The preset is both an interval and an anchor. Never scan all
            // previous slots: a time jump or preset change must mark one current,
            // newly eligible clock report rather than emitting a catch-up flood.
            bool evaluate = clockChanged || bucketDue;
            // Slots are evaluated only when the clock moved or a new bucket started, not on every
            // poll.
            if (evaluate)
            {
                // A negative result means no slot of the chosen cadence and anchor has come due
                // yet at this clock reading.
                int due = ReportScheduler.LatestDueSlot(hhmm, _settings.CadenceHours, _settings.ReportHour, _settings.ReportMinute);
                if (due < 0)
                {
                    NoteScheduleStatus($"Waiting for the next {_settings.CadenceHours}h clock slot.");
                }
                else if ((due != _lastCheckedSlot || _ledger.BusinessDayId != _lastCheckedBusinessDay
                    || _settings.CadenceHours != _lastCheckedCadence) || bucketDue)
                {
                    // The tracking triple is updated before posting, so one slot posts once per
                    // day and cadence. A later bucket can still call PostAppReports, which skips
                    // every dealer that already has a delivery for that slot.
                    _lastCheckedSlot = due;
                    _lastCheckedBusinessDay = _ledger.BusinessDayId;
                    _lastCheckedCadence = _settings.CadenceHours;
                    PostAppReports(_ledger.BusinessDayId, due);
                }
            }
            // Runs on every successful poll so the badge and open views follow ledger changes.
            RefreshPhoneIfNeeded();
        }
        catch (Exception ex)
        {
            // Any failure in one poll is logged and the next poll starts clean; the throttle
            // deadline was already advanced.
            MelonLogger.Warning("DealerReports update: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Pushes ledger changes and the unread total to the phone app when it is open; failures only
    /// log.
    /// </summary>
    private void RefreshPhoneIfNeeded()
    {
        try
        {
            var active = DealerReportsPhoneApp.Active;
            if (active != null)
            {
                active.RefreshIfChanged();
                active.RefreshHomeBadge(PhoneUnreadTotal);
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("DealerReports phone status: " + ex.Message);
        }
    }

    /// <summary>
    /// ??= keeps types once found; each pair tries the IL2CPP-prefixed name first and then the
    /// plain managed name.
    /// </summary>
    private void ResolveReportingTypes()
    {
        _timeType ??= FindType("Il2CppScheduleOne.GameTime.TimeManager", "ScheduleOne.GameTime.TimeManager");
        _loadType ??= FindType("Il2CppScheduleOne.Persistence.LoadManager", "ScheduleOne.Persistence.LoadManager");
        _saveType ??= FindType("Il2CppScheduleOne.Persistence.SaveManager", "ScheduleOne.Persistence.SaveManager");
        _dealerType ??= FindType("Il2CppScheduleOne.Economy.Dealer", "ScheduleOne.Economy.Dealer");
    }

    /// <summary>
    /// Listens to SaveManager's completion event, and optionally its start event, so ledger
    /// checkpoints follow the game's own saves. Rebinding happens only when the native event object
    /// differs from the one already held.
    /// </summary>
    private void TryAttachNativeSaveEvents()
    {
        if (_saveType is null) return;
        object? manager = ReadStatic(_saveType, "Instance");
        if (manager is null) return;
        // When onSaveComplete is missing or not a UnityEvent, the method returns and OnUpdate
        // retries five seconds later.
        if (Read(manager, "onSaveComplete") is not UnityEngine.Events.UnityEvent completeEvent) return;
        try
        {
            // Native pointer equality identifies the same underlying event; reading Pointer on an
            // expired wrapper can throw, and that falls through to a rebind.
            if (_nativeSaveCompleted != null && _nativeSaveCompleted.Pointer == completeEvent.Pointer) return;
        }
        catch
        {
            // Rebind below if the retained native object expired.
        }

        // The old listener is removed first so at most one completion callback is registered at
        // any time.
        DetachNativeSaveEvents();
        try
        {
            // The managed Action is converted into an IL2CPP UnityAction and kept in a field, so
            // the same instance can be removed later and stays referenced while registered.
            _nativeSaveCompleteCallback = DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(
                new Action(OnNativeSaveCompleted));
            completeEvent.AddListener(_nativeSaveCompleteCallback);
            _nativeSaveCompleted = completeEvent;

            // The start event only drives a log message; a failure to bind it leaves the
            // completion binding in place.
            if (Read(manager, "onSaveStart") is UnityEngine.Events.UnityEvent startEvent)
            {
                try
                {
                    _nativeSaveStartCallback = DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(
                        new Action(OnNativeSaveStarted));
                    startEvent.AddListener(_nativeSaveStartCallback);
                    _nativeSaveStarted = startEvent;
                }
                catch (Exception startEx)
                {
                    MelonLogger.Warning("NDR NATIVE SAVE: optional start diagnostic unavailable: " + startEx.Message);
                    _nativeSaveStartCallback = null;
                    _nativeSaveStarted = null;
                }
            }
            MelonLogger.Msg("NDR NATIVE SAVE: attached to SaveManager.onSaveComplete" +
                (_nativeSaveStarted != null ? " and onSaveStart." : "."));
        }
        catch (Exception ex)
        {
            // A failed attachment unbinds everything; OnUpdate tries again on its next five-second
            // attempt.
            MelonLogger.Warning("NDR NATIVE SAVE: listener attach failed; no checkpoint hook: " +
                ex.GetBaseException().Message);
            DetachNativeSaveEvents();
        }
    }

    /// <summary>
    /// Each RemoveListener runs in its own try so a failure on one event does not stop the other;
    /// all four fields are cleared at the end regardless.
    /// </summary>
    private void DetachNativeSaveEvents()
    {
        try
        {
            if (_nativeSaveCompleted != null && _nativeSaveCompleteCallback != null)
                _nativeSaveCompleted.RemoveListener(_nativeSaveCompleteCallback);
        }
        catch
        {
            // Native object teardown may already be under way.
        }
        try
        {
            if (_nativeSaveStarted != null && _nativeSaveStartCallback != null)
                _nativeSaveStarted.RemoveListener(_nativeSaveStartCallback);
        }
        catch
        {
            // Optional diagnostic event; safe best-effort teardown.
        }
        _nativeSaveCompleted = null;
        _nativeSaveStarted = null;
        _nativeSaveStartCallback = null;
        _nativeSaveCompleteCallback = null;
    }

    /// <summary>
    /// Diagnostic only; the checkpoint itself waits for the completion event.
    /// </summary>
    private void OnNativeSaveStarted()
    {
        MelonLogger.Msg("NDR NATIVE SAVE: game save started; ledger checkpoint pending.");
    }

    /// <summary>
    /// The only path that writes the ledger file. It runs after the game finishes saving, so the
    /// on-disk ledger advances together with the game's save.
    /// </summary>
    private void OnNativeSaveCompleted()
    {
        try
        {
            // A SaveError value that is not a bool, or cannot be read, counts as no error.
            if (_saveType != null && ReadStatic(_saveType, "SaveError") is bool saveError && saveError)
            {
                MelonLogger.Warning("NDR NATIVE SAVE: game reported SaveError; ledger unchanged.");
                return;
            }
            // A save may complete before the update loop has bound a session, so binding and
            // session-only upgrade are attempted here as well.
            if (!_hasSave) AttachToLoadedSession();
            if (_sessionOnlyLedger) TryUpgradeSessionOnlyLedger();
            // A session-only ledger has no file path and is never written.
            if (!_hasSave || _sessionOnlyLedger || _ledgerFile.Length == 0)
            {
                MelonLogger.Warning("NDR NATIVE SAVE: no verified save identity; checkpoint skipped.");
                return;
            }

            // State mutations during the save were already captured by each
            // append. This checkpoint makes the ledger, peripheral notice/stock
            // state, and current clock self-consistent before process exit.
            if (TryGetGameTime(out int rawDay, out int hhmm) &&
                (rawDay != _lastClockRawDay || hhmm != _lastClockHhmm))
            {
                ObserveBusinessTime(rawDay, hhmm);
                _lastClockRawDay = rawDay;
                _lastClockHhmm = hhmm;
            }
            // Raises the flag that SaveLedger requires; the finally block lowers it even when the
            // write throws.
            _checkpointInProgress = true;
            try
            {
                // Before writing, any unseen clock change has been observed above, which may
                // archive and roll the day, so the file holds the current day and clock.
                if (SaveLedger())
                {
                    // unchecked lets the counter wrap instead of throwing if overflow checking is
                    // enabled for the build.
                    _nativeSaveSequence = unchecked(_nativeSaveSequence + 1);
                    MelonLogger.Msg("NDR NATIVE SAVE: committed #" + _nativeSaveSequence +
                        "; day=" + _ledger.BusinessDayId +
                        ", sales=" + _ledger.Sales.Count +
                        ", archived-dealer-days=" + _ledger.DailyHistory.Count + ".");
                }
            }
            finally
            {
                _checkpointInProgress = false;
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("NDR NATIVE SAVE: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Removes native listeners so the game never calls into an unloaded mod; the static pointer is
    /// cleared only if it still refers to this instance.
    /// </summary>
    public override void OnDeinitializeMelon()
    {
        DetachNativeSaveEvents();
        if (ReferenceEquals(_current, this)) _current = null;
    }

    /// <summary>
    /// Identical statuses are ignored, so a status repeated every second neither spams the log nor
    /// bumps the revision.
    /// </summary>
    private void NoteScheduleStatus(string status)
    {
        if (_lastScheduleEvent == status) return;
        _lastScheduleEvent = status;
        _dashboardRevision++;
        MelonLogger.Msg("NDR SCHEDULE: " + status);
    }

    /// <summary>
    /// Maps a raw game day and clock onto the ledger's business day, archiving and resetting the
    /// old day when it changes. It returns the absolute business minute used to time-stamp sales,
    /// or -1 when no valid day results.
    /// </summary>
    private long ObserveBusinessTime(int rawDay, int hhmm)
    {
        // Captured before alignment; the comparisons below decide rollover against this value.
        int old = _ledger.BusinessDayId;
        // The load-time rule applies only to the first observation after EnterSave; after that
        // every observation uses the normal advance rule.
        int alignedDay = _awaitingFirstSaveClock
            ? ReportScheduler.AdvanceBusinessDayAfterLoad(
                old, _ledger.LastObservedRawDay, _ledger.LastObservedHhmm, rawDay, hhmm)
            : ReportScheduler.AdvanceBusinessDay(
                old, _ledger.LastObservedRawDay, _ledger.LastObservedHhmm, rawDay, hhmm);
        if (alignedDay != old)
        {
            MelonLogger.Msg($"NDR DAY ALIGN: game raw={rawDay}, clock={hhmm:D4}, " +
                $"previous raw={_ledger.LastObservedRawDay}, previous clock={_ledger.LastObservedHhmm:D4}, " +
                $"business day {old} -> {alignedDay}.");
        }
        // Cleared even when the day did not change, so a later observation never reuses the load
        // rule.
        _awaitingFirstSaveClock = false;
        // A negative day returns before BusinessDayId and the last-observed clock are written, so
        // the ledger keeps its previous state.
        if (alignedDay < 0) return -1;
        // old is -1 on a fresh ledger; adopting the first real day is not a rollover and archives
        // nothing.
        if (old >= 0 && alignedDay != old)
        {
            // Archiving runs before the deficits are recomputed, so each archived row records the
            // carryover the old day started with.
            ArchiveCompletedBusinessDay(old);
            // A wake-up can jump from one sales day straight into the next.
            // Preserve only the correct persistent debt into the new day; drop
            // every transient current-day transaction/warning so a prior-day
            // sale can never be reconciled or attributed as today.
            foreach (string key in _ledger.CarryoverDeficits.Keys
                .Concat(_ledger.Sales.Where(x => x.BusinessDay == old).Select(x => x.DealerKey))
                .Concat(_ledger.CurrentDayLosses.Where(x => x.BusinessDay == old).Select(x => x.DealerKey))
                .Distinct(StringComparer.Ordinal)
                .ToList())
            {
                // Worked example: carried -50, earnings 30, losses 100 gives -50 + 30 - 100 =
                // -120, stored as -120. Carried -50, earnings 80, losses 0 gives +30, which
                // Math.Min turns to 0, and the key is removed. Stored deficits are therefore
                // always negative.
                decimal carryStart = _ledger.CarryoverDeficits.TryGetValue(key, out decimal carried)
                    ? carried : 0m;
                decimal gross = _ledger.Sales.Where(x => x.BusinessDay == old && x.DealerKey == key)
                    .Sum(x => x.EstimatedPlayerShare ?? 0m);
                decimal losses = _ledger.CurrentDayLosses
                    .Where(x => x.BusinessDay == old && x.DealerKey == key).Sum(x => x.Amount);
                decimal ending = Math.Min(0m, carryStart + gross - losses); // player earnings, not dealer total results
                if (ending < 0m) _ledger.CarryoverDeficits[key] = ending;
                else _ledger.CarryoverDeficits.Remove(key);
            }
            // Used only for the log message; the reset below happens whether or not a slot was
            // missed.
            bool missedCadenceSlot = ReportScheduler.HasMissedSlotAfter(
                _ledger.LastObservedHhmm, _settings.CadenceHours,
                _settings.ReportHour, _settings.ReportMinute);
            if (_settings.ClockReportsEnabled && missedCadenceSlot)
                MelonLogger.Msg("NDR: wake-up skipped a previous-day report slot; current-day-only ledger reset as configured.");
            // Counted before clearing, for the status message.
            int dropped = _ledger.Sales.Count;
            // Every current-day collection and cache is cleared. DailyHistory, CarryoverDeficits
            // and ObservedCompletedDays survive the rollover.
            _ledger.Sales.Clear();
            _ledger.CurrentDayLosses.Clear();
            _ledger.CurrentDayRobberies.Clear();
            _robberySprites.Clear();
            ResetRobberyCapture();
            _ledger.Deliveries.Clear();
            _ledger.ReportNotices.Clear();
            _ledger.LowStockNotices.Clear();
            _seen.Clear();
            _dealerStates.Clear();
            _dirtyDealers.Clear();
            _dealerSlotOwners.Clear();
            _lastReconcileBucket = int.MinValue;
            // Reset so the first due slot of the new day is evaluated afresh.
            _lastCheckedSlot = int.MinValue;
            _dashboardRevision++;
            // Pending completion captures belong to the old day and are dropped so they cannot
            // produce a sale on the new one.
            _dealerContractsAtCompletion.Clear();
            _dealerBuyerNamesAtCompletion.Clear();
            _lastScheduleEvent = $"New sales day at 07:00; reset {dropped} old sale(s).";
            MelonLogger.Msg("NDR BUSINESS DAY: " + _lastScheduleEvent);
        }
        // Written even when unchanged, so a first observation (old -1) adopts the aligned day.
        _ledger.BusinessDayId = alignedDay;
        // Bumps the revision once when the clock first arrives at 04:00 from any other reading.
        if (_ledger.LastObservedHhmm != 400 && hhmm == 400)
            _dashboardRevision++;
        // Stored for the next observation's comparison and persisted with the ledger.
        _ledger.LastObservedRawDay = rawDay;
        _ledger.LastObservedHhmm = hhmm;
        if (old != alignedDay)
            MelonLogger.Msg($"NDR LEDGER ROLLOVER: {old} -> {alignedDay}; previous transaction records archived before reset.");
        // Preserve anchored intervals across missed wakeups, sleeping and game-speed changes.
        return ReportScheduler.BusinessAbsoluteMinutes(alignedDay, hhmm);
    }

    /// <summary>
    /// Installed patches stay in place when tracking is switched off; the static callbacks check
    /// TrackingEnabled themselves, so this needs both conditions.
    /// </summary>
    public bool IsTrackingActive => _hooksInstalled && _settings.TrackingEnabled;

    public bool IsTrackingArmed => _trackingArmedThisSession && _settings.TrackingEnabled;
    public bool PhoneTrackingEnabled => _settings.TrackingEnabled;
    /// <summary>
    /// LoadSettings and PhoneToggleTexts both force AppOnlyReports to true, so this reads false
    /// whenever either has run.
    /// </summary>
    public bool TextsEnabled => !_settings.AppOnlyReports && _settings.Enabled;
    public bool ClockReportsEnabled => _settings.ClockReportsEnabled;
    public bool AlertsEnabled => _settings.LowStockAlerts;
    public int LowStockThreshold => _settings.LowStockThreshold;
    public int GraphHistoryRetention => _settings.HistoryRetentionDays;
    public bool GraphDailyMode => _settings.GraphDailyMode;
    /// <summary>
    /// Like the other phone setters below, it returns early when nothing changes, so no file write
    /// or revision bump happens.
    /// </summary>
    public void PhoneSetGraphDailyMode(bool daily)
    {
        if (_settings.GraphDailyMode == daily) return;
        _settings.GraphDailyMode = daily;
        SaveSettings();
        _dashboardRevision++;
    }
    public bool GraphScaleAuto => _settings.GraphScaleAuto;
    public int GraphScaleMaximum => _settings.GraphScaleMaximum;
    public int PhoneCurrentBusinessDay => _ledger.BusinessDayId;
    public void PhoneSetGraphScaleAuto(bool auto)
    {
        if (_settings.GraphScaleAuto == auto) return;
        _settings.GraphScaleAuto = auto;
        SaveSettings();
        _dashboardRevision++;
    }
    /// <summary>
    /// Ignored while the scale is automatic. Worked example: 1500 with delta -1000 clamps to the
    /// 1000 floor; from 1000 with delta -1000 the clamped value equals the current one and nothing
    /// is saved.
    /// </summary>
    public void PhoneChangeGraphMaximum(int delta)
    {
        if (_settings.GraphScaleAuto) return;
        int value = Math.Clamp(_settings.GraphScaleMaximum + delta, 1000, 1000000);
        if (value == _settings.GraphScaleMaximum) return;
        _settings.GraphScaleMaximum = value;
        SaveSettings();
        _dashboardRevision++;
    }

    /// <summary>
    /// Current-day sales for one dealer, newest first by business minute, with the clock breaking
    /// ties; capped at 100 rows.
    /// </summary>
    public List<SaleRecord> PhoneDealerSales(string dealerKey) => _ledger.Sales
        .Where(s => s.DealerKey == dealerKey && s.BusinessDay == _ledger.BusinessDayId)
        .OrderByDescending(s => s.BusinessMinute).ThenByDescending(s => s.Time).Take(100).ToList();

    /// <summary>
    /// Accepts only the same retention presets that LoadSettings enforces; any other value is
    /// ignored.
    /// </summary>
    public void PhoneSetHistoryRetention(int days)
    {
        if (days is not (0 or 7 or 14 or 30 or 100)) return;
        if (_settings.HistoryRetentionDays == days) return;
        _settings.HistoryRetentionDays = days;
        SaveSettings();
        _dashboardRevision++;
    }

    /// <summary>
    /// Earnings sum every known player share, while gross sums only sales whose payment was
    /// readable; DealerCut is their difference. PartialEarnings flags a day with any unreadable
    /// payment or unknown share.
    /// </summary>
    public DealerFinanceView PhoneDealerFinance(string dealerKey)
    {
        var sales = _ledger.Sales.Where(s => s.DealerKey == dealerKey && s.BusinessDay == _ledger.BusinessDayId).ToList();
        decimal earnings = sales.Sum(s => s.EstimatedPlayerShare ?? 0m);
        decimal gross = sales.Where(s => s.GrossKnown).Sum(s => s.Gross);
        decimal losses = _ledger.CurrentDayLosses.Where(x => x.DealerKey == dealerKey && x.BusinessDay == _ledger.BusinessDayId).Sum(x => x.Amount);
        decimal carry = _ledger.CarryoverDeficits.TryGetValue(dealerKey, out var c) ? c : 0m;
        // Carryover is the dealer's stored deficit, always zero or negative, and Losses covers
        // only robbery cash for the current day.
        return new DealerFinanceView { Gross = gross, PlayerEarnings = earnings, DealerCut = gross - earnings,
            Losses = losses, Carryover = carry, PartialEarnings = sales.Any(x => x.EstimatedPlayerShare is null || !x.GrossKnown),
            Deals = sales.Count, Units = sales.Sum(x => x.Quantity) };
    }
    /// <summary>
    /// Same totals over all dealers; Carryover sums every stored deficit, including dealers with no
    /// sales today.
    /// </summary>
    public DealerFinanceView PhoneAllDealerFinance()
    {
        var sales = _ledger.Sales.Where(s => s.BusinessDay == _ledger.BusinessDayId).ToList();
        decimal gross = sales.Where(s => s.GrossKnown).Sum(s => s.Gross);
        decimal earnings = sales.Sum(s => s.EstimatedPlayerShare ?? 0m);
        return new DealerFinanceView { Gross = gross, PlayerEarnings = earnings, DealerCut = gross - earnings,
            Losses = _ledger.CurrentDayLosses.Where(x => x.BusinessDay == _ledger.BusinessDayId).Sum(x => x.Amount),
            Carryover = _ledger.CarryoverDeficits.Values.Sum(),
            PartialEarnings = sales.Any(x => !x.GrossKnown || x.EstimatedPlayerShare is null),
            Deals = sales.Count, Units = sales.Sum(x => x.Quantity) };
    }
    /// <summary>
    /// Current-day robberies for one dealer, newest first, capped at 100.
    /// </summary>
    public List<RobberyRecord> PhoneDealerRobberies(string dealerKey) => _ledger.CurrentDayRobberies
        .Where(r => r.DealerKey == dealerKey && r.BusinessDay == _ledger.BusinessDayId)
        .OrderByDescending(r => r.BusinessMinute).Take(100).ToList();
    /// <summary>
    /// Icon lookup order: the map captured with this robbery, then the same dealer's current stock
    /// entry, then any dealer's entry for that product name. It returns null when none match, which
    /// is always the case for the first step after a reload.
    /// </summary>
    public Sprite? PhoneRobberySprite(RobberyRecord robbery, string product)
    {
        if (_robberySprites.TryGetValue(robbery.Id, out var map) && map.TryGetValue(product, out var sprite)) return sprite;
        if (_dealerStates.TryGetValue(robbery.DealerKey, out var state))
        {
            var direct = state.Stock.Entries.FirstOrDefault(e => string.Equals(e.Product, product, StringComparison.OrdinalIgnoreCase));
            if (direct?.Icon != null) return direct.Icon;
        }
        return _dealerStates.Values.SelectMany(d => d.Stock.Entries)
            .FirstOrDefault(e => string.Equals(e.Product, product, StringComparison.OrdinalIgnoreCase))?.Icon;
    }

    /// <summary>
    /// Builds 24 hourly points for one dealer, index 0 = 07:00 through index 23 = 06:00. Sales and
    /// Loss are plain per-hour sums; PositiveNet comes from the ordered running balance built
    /// below.
    /// </summary>
    public List<DealerFinancePoint> PhoneHourlyGraph(string dealerKey)
    {
        var points = new List<DealerFinancePoint>(24);
        int day = _ledger.BusinessDayId;
        for (int i = 0; i < 24; i++)
        {
            int hour = (i + 7) % 24; // 07:00 through 06:00 across civil midnight
            // Sales match on Time / 100, so a sale at hhmm 1345 falls in hour 13, which is point
            // index 6.
            var sales = _ledger.Sales.Where(s => s.DealerKey == dealerKey && s.BusinessDay == day && s.Time / 100 == hour).ToList();
            points.Add(new DealerFinancePoint
            {
                Label = ClockDisplay.FormatHourMinute(hour, 0),
                Sales = sales.Sum(s => s.EstimatedPlayerShare ?? 0m),
                Partial = sales.Any(s => s.EstimatedPlayerShare is null),
                Loss = _ledger.CurrentDayLosses.Where(r => r.DealerKey == dealerKey && r.BusinessDay == day && r.Hour == hour).Sum(r => r.Amount)
            });
        }
        // The visible curve is cumulative player earnings minus theft losses.
        // Do not descend by the entire running balance in every calendar hour:
        // that artificially stacked multiple consecutive losses and then
        // clamped the result at zero. Apply the running balance as one ordered
        // timeline, clamp the true balance at zero, and distribute only the
        // positive net movement across that snapshot's elapsed civil hours.
        var events = new List<(long Minute, int CloseIndex, decimal Delta)>();
        // Sales saved without a business minute (negative) are timed from the current day and
        // their clock.
        foreach (var sale in _ledger.Sales.Where(s => s.DealerKey == dealerKey && s.BusinessDay == day))
        {
            long minute = sale.BusinessMinute >= 0 ? sale.BusinessMinute : ReportScheduler.BusinessAbsoluteMinutes(day, sale.Time);
            // CloseIndex maps an hour to its point index: 07 gives (7+17)%24 = 0, 13 gives 6, 06
            // gives 23.
            events.Add((minute, (sale.Time / 100 + 17) % 24, sale.EstimatedPlayerShare ?? 0m));
        }
        // Losses record only an hour, so their fallback minute is the top of that hour.
        foreach (var loss in _ledger.CurrentDayLosses.Where(x => x.DealerKey == dealerKey && x.BusinessDay == day))
        {
            long minute = loss.BusinessMinute >= 0 ? loss.BusinessMinute :
                ReportScheduler.BusinessAbsoluteMinutes(day, loss.Hour * 100);
            events.Add((minute, (loss.Hour + 17) % 24, -loss.Amount));
        }
        // The balance opens at the stored deficit. Worked example: opening -100, then a 60 sale
        // moves it to -40 with no bar; a 70 sale moves it to +30, and that hour's bar grows by 30.
        decimal running = _ledger.CarryoverDeficits.TryGetValue(dealerKey, out var opening) ? opening : 0m;
        // Positive movement per point index; bars only grow when the clamped balance rises.
        var positiveByIndex = new decimal[24];
        // A chronological negative event closes the previous sale bucket; a
        // sale completed in that same minute belongs to the NEW current hour
        // and must not reduce the completed previous-hour bar.
        foreach (var item in events.OrderBy(x => x.Minute).ThenBy(x => x.Delta > 0m ? 1 : 0))
        {
            // Both sides are clamped at zero, so movements inside negative territory change no
            // bar.
            decimal before = Math.Max(0m, running);
            running += item.Delta;
            decimal after = Math.Max(0m, running);
            // Sorting puts non-positive deltas ahead of positive ones in the same minute, so a
            // loss is charged before a sale made in that same minute.
            if (after > before) positiveByIndex[item.CloseIndex] += after - before;
            else if (after < before)
            {
                // The drop of the clamped balance is taken back out of existing bars.
                decimal remaining = before - after;
                // A fully offset bucket remains a flat 0.0; never create an
                // invisible or negative bar. Older unresolved positive hours
                // retain their earlier order for a partial offset.
                for (int index = 23; index >= 0 && remaining > 0m; index--)
                {
                    // Bars are drained from index 23 downward. Example: bars at index 2 = 50 and
                    // index 5 = 20 with a loss of 30 leave index 5 = 0 and index 2 = 40.
                    decimal take = Math.Min(positiveByIndex[index], remaining);
                    positiveByIndex[index] -= take;
                    remaining -= take;
                }
            }
        }
        // Only PositiveNet comes from the timeline; Sales and Loss keep their per-hour sums.
        for (int i = 0; i < 24; i++) points[i].PositiveNet = positiveByIndex[i];
        return points;
    }

    /// <summary>
    /// The live point for the current day. Unlike archived days, PositiveNet comes from the
    /// dealer's current finance view result, clamped at zero.
    /// </summary>
    private DealerFinancePoint LiveDailyPoint(string dealerKey, int day)
    {
        var sales = _ledger.Sales.Where(s => s.DealerKey == dealerKey && s.BusinessDay == day).ToList();
        return new DealerFinancePoint
        {
            Label = "D" + day,
            Sales = sales.Sum(s => s.EstimatedPlayerShare ?? 0m),
            Loss = _ledger.CurrentDayLosses.Where(x => x.DealerKey == dealerKey && x.BusinessDay == day).Sum(x => x.Amount),
            PositiveNet = Math.Max(0m, PhoneDealerFinance(dealerKey).FinalResult),
            Partial = sales.Any(s => !s.GrossKnown || s.EstimatedPlayerShare is null),
            HasData = true
        };
    }
    /// <summary>
    /// Counts distinct archived days for the dealer, not rows.
    /// </summary>
    public int PhoneDailyHistoryCount(string dealerKey) => _ledger.DailyHistory
        .Where(x => x.DealerKey == dealerKey).Select(x => x.BusinessDay).Distinct().Count();
    /// <summary>
    /// Returns one point per day in the requested window, oldest first. The current day is live;
    /// older days come from DailyHistory, or are empty points that still count as data if the day
    /// was observed completed.
    /// </summary>
    public List<DealerFinancePoint> PhoneDailyGraph(string dealerKey, int days, int olderOffset = 0)
    {
        // days is limited to 1..100 and the offset can only look backwards.
        days = Math.Clamp(days, 1, 100); olderOffset = Math.Max(0, olderOffset);
        int current = _ledger.BusinessDayId;
        // No business day yet means nothing to plot.
        if (current < 0) return new List<DealerFinancePoint>();
        int first;
        if (days == 7 && olderOffset == 0)
        {
            // Calendar week, not “last seven elapsed”: e.g. Day 12 is D7-D13,
            // then rolls to D14-D20 when day 14 begins.
            first = current - current % 7;
        }
        else first = Math.Max(0, current - olderOffset - days + 1);
        // Example for a plain window: days 30, offset 0, current 12 gives first = max(0, 12 - 30 +
        // 1) = 0 and last = min(12, 29) = 12, so D0..D12. In week mode last is first + 6 and can
        // lie beyond the current day; those future days get HasData false because day < current
        // fails.
        int last = days == 7 && olderOffset == 0 ? first + 6 : Math.Min(current - olderOffset, first + days - 1);
        // Last() picks the newest row if a day was ever archived twice for the dealer.
        var archive = _ledger.DailyHistory.Where(x => x.DealerKey == dealerKey)
            .GroupBy(x => x.BusinessDay).ToDictionary(g => g.Key, g => g.Last());
        // Days archived at least once; used to show 0.0 rather than a gap once retention has
        // removed a day's row.
        var observed = new HashSet<int>(_ledger.ObservedCompletedDays);
        var points = new List<DealerFinancePoint>();
        for (int day = first; day <= last; day++)
        {
            // The current day is always computed live and never read from the archive.
            if (day == current) { points.Add(LiveDailyPoint(dealerKey, day)); continue; }
            // Archived net adds the day's opening carryover, so earnings first repay a deficit;
            // for example carry -40, earnings 100, loss 20 gives 40.
            if (archive.TryGetValue(day, out var f))
                points.Add(new DealerFinancePoint { Label = "D" + day, Sales = f.Earnings, Loss = f.RobberyLoss,
                    PositiveNet = Math.Max(0m, f.CarryoverAtStart + f.Earnings - f.RobberyLoss),
                    Partial = f.PartialEarnings, HasData = true });
            else points.Add(new DealerFinancePoint { Label = "D" + day,
                // Known prior days appear as 0.0 after retention wipes. Never
                // label the pre-session/unlogged range as zero: absent data.
                HasData = day < current && observed.Contains(day) });
        }
        return points;
    }

    /// <summary>
    /// Writes one DealerDailyFinance row per dealer seen that day, replacing any earlier row for
    /// the same dealer and day, and marks the day as observed completed.
    /// </summary>
    private void ArchiveCompletedBusinessDay(int day)
    {
        if (day < 0) return;
        // Keys come from sales, losses, deficits and cached dealers, so a dealer with no activity
        // still gets a zero row for the day.
        var keys = new HashSet<string>(_ledger.Sales.Where(s => s.BusinessDay == day).Select(s => s.DealerKey), StringComparer.Ordinal);
        foreach (var l in _ledger.CurrentDayLosses.Where(l => l.BusinessDay == day)) keys.Add(l.DealerKey);
        foreach (var key in _ledger.CarryoverDeficits.Keys) keys.Add(key);
        foreach (var key in _dealerStates.Keys) keys.Add(key);
        foreach (var key in keys)
        {
            var sales = _ledger.Sales.Where(s => s.BusinessDay == day && s.DealerKey == key).ToList();
            // Prior partial records must not make an otherwise complete new day invisibly partial.
            _ledger.DailyHistory.RemoveAll(x => x.BusinessDay == day && x.DealerKey == key);
            // CarryoverAtStart reads the deficit before ObserveBusinessTime recomputes it, so it
            // is the value the day opened with.
            _ledger.DailyHistory.Add(new DealerDailyFinance
            {
                BusinessDay = day, DealerKey = key,
                Gross = sales.Where(s => s.GrossKnown).Sum(s => s.Gross),
                Earnings = sales.Sum(s => s.EstimatedPlayerShare ?? 0m),
                PartialEarnings = sales.Any(s => s.EstimatedPlayerShare is null || !s.GrossKnown),
                RobberyLoss = _ledger.CurrentDayLosses.Where(l => l.BusinessDay == day && l.DealerKey == key).Sum(l => l.Amount),
                CarryoverAtStart = _ledger.CarryoverDeficits.TryGetValue(key, out var c) ? c : 0m
            });
        }
        // The list gains each completed day once; PhoneDailyGraph uses it to tell empty days from
        // unobserved ones.
        if (!_ledger.ObservedCompletedDays.Contains(day)) _ledger.ObservedCompletedDays.Add(day);
    }

    /// <summary>
    /// Badge total: unread new-sales reports plus unread low-stock notices, both current-day only.
    /// </summary>
    public int PhoneUnreadTotal => PhoneUnreadReports + PhoneUnreadLowStock;
    /// <summary>
    /// Reports without new sales are created already read and never count here.
    /// </summary>
    public int PhoneUnreadReports => _ledger.ReportNotices.Count(x => x.HasNewSales && !x.Read && x.BusinessDay == _ledger.BusinessDayId);
    public int PhoneUnreadLowStock => _ledger.LowStockNotices.Count(x => !x.Read && x.BusinessDay == _ledger.BusinessDayId);
    /// <summary>
    /// Label of the newest report slot for the current day, or a placeholder when none exist.
    /// </summary>
    public string PhoneLastSalesUpdateTime => _ledger.ReportNotices
        .Where(x => x.BusinessDay == _ledger.BusinessDayId)
        .OrderByDescending(x => x.SlotMinute)
        .Select(x => ClockDisplay.FormatSlot(x.SlotMinute)).FirstOrDefault() ?? "No scheduled update yet";
    /// <summary>
    /// Returns "" when no dealer has an unread report.
    /// </summary>
    public string PhoneFirstUnreadDealer =>
        _ledger.ReportNotices.FirstOrDefault(x => x.HasNewSales && !x.Read && x.BusinessDay == _ledger.BusinessDayId)?.DealerKey ?? "";
    /// <summary>
    /// Builds the full dashboard to count low dealers, which includes a clock observation and may
    /// seed cache entries.
    /// </summary>
    public int PhoneLowStockCount => _settings.LowStockAlerts
        ? PhoneDealerDashboard().Count(x => x.LowStock) : 0;
    public bool IncludeZeroSaleDealers => _settings.IncludeNoSaleDealers;
    public bool IncludeCustomerSales => _settings.IncludeCustomerBreakdown;
    public int SelectedCadence => _settings.CadenceHours;
    public string SelectedDailyTime => ClockDisplay.FormatHourMinute(_settings.ReportHour, _settings.ReportMinute);
    /// <summary>
    /// The ledger holds only current-day sales after load or rollover, so these are current-day
    /// totals.
    /// </summary>
    public string PhoneSummary => $"{_ledger.Sales.Count} deals | {_ledger.Sales.Sum(x => x.Quantity)} units";
    /// <summary>
    /// Shows a total only when every sale has a known player share; one unknown share turns the
    /// whole figure into "Unavailable".
    /// </summary>
    public string PhoneAllDealerPayout => _hasSave && _ledger.Sales.All(s => s.EstimatedPlayerShare != null) ? Money(_ledger.Sales.Sum(s => s.EstimatedPlayerShare ?? 0m)) : "Unavailable";
    /// <summary>
    /// A player action's confirmation wins over the scheduler status until replaced.
    /// </summary>
    public string PhoneNotice => string.IsNullOrWhiteSpace(_panelNotice) ? _lastScheduleEvent : _panelNotice;
    public string PhoneScheduleStatus => _lastScheduleEvent;
    public string PhoneTrackingStatus => _settings.TrackingEnabled ? _lastTrackingEvent : "Tracking OFF (scheduled reports unaffected).";
    public string PhoneDiagnosticCounts => $"{_contractCompleteSignals} contract callbacks | {_dealerCompleteSignals} dealer callbacks | {_recordedSales} recorded";
    /// <summary>
    /// Only ever sets app-only mode and never switches it back.
    /// </summary>
    public void PhoneToggleTexts() { _settings.AppOnlyReports = true; _panelNotice = "DealerReports delivers only to this app. Vanilla dealer texts are unchanged."; SaveSettings(); }
    /// <summary>
    /// Turning reports back on marks the currently due slot as delivered, so the toggle does not
    /// post a report immediately.
    /// </summary>
    public void PhoneToggleReports()
    {
        _dashboardRevision++;
        _settings.ClockReportsEnabled = !_settings.ClockReportsEnabled;
        SaveSettings();
        if (_settings.ClockReportsEnabled) ConsumePassedClockSlot();
    }
    /// <summary>
    /// Marks every cached dealer dirty so the next partial reconcile re-evaluates low stock; with
    /// alerts off, that evaluation clears the notices.
    /// </summary>
    public void PhoneToggleAlerts() { _settings.LowStockAlerts = !_settings.LowStockAlerts; _dashboardRevision++; MarkAllDealersDirty(); SaveSettings(); }
    public bool PhoneSoundEnabled => _settings.Notify;
    public void PhoneToggleSound() { _settings.Notify = !_settings.Notify; _dashboardRevision++; SaveSettings(); }
    /// <summary>
    /// Threshold counts product units across all package sizes and is kept within 1..500.
    /// </summary>
    public void PhoneChangeLowStockThreshold(int delta)
    {
        int value = Math.Clamp(_settings.LowStockThreshold + delta, 1, 500);
        if (value == _settings.LowStockThreshold) return;
        _settings.LowStockThreshold = value;
        _dashboardRevision++;
        MarkAllDealersDirty();
        _panelNotice = $"Low-stock warning set to {value} product units (not packages).";
        SaveSettings();
    }
    /// <summary>
    /// Marks every unread notice for the dealer as read, whatever its business day.
    /// </summary>
    public void PhoneMarkReportRead(string dealerKey)
    {
        bool changed = false;
        foreach (var notice in _ledger.ReportNotices)
            if (notice.DealerKey == dealerKey && !notice.Read) { notice.Read = true; changed = true; }
        if (changed) { _dashboardRevision++; _panelNotice = "Dealer report acknowledged; sales data remains available."; }
    }
    /// <summary>
    /// Unlike report acknowledgement, only notices of the current day are marked read.
    /// </summary>
    public void PhoneMarkStockRead(string dealerKey)
    {
        bool changed = false;
        foreach (var notice in _ledger.LowStockNotices)
            if (notice.DealerKey == dealerKey && !notice.Read && notice.BusinessDay == _ledger.BusinessDayId)
            { notice.Read = true; changed = true; }
        if (changed) _dashboardRevision++;
    }
    /// <summary>
    /// Forces a full re-read of every dealer now instead of waiting for the next half-hour bucket.
    /// </summary>
    public void PhoneRefreshDashboard()
    {
        ReconcileDealerSnapshots(full: true);
        _panelNotice = "Current dealer inventory and cash verified.";
        _dashboardRevision++;
    }

    public void PhoneVerifyOnOpen()
    {
        // Revalidates cached snapshots without invalidating the whole UI.
        ReconcileDealerSnapshots(full: true);
    }
    /// <summary>
    /// Changing either option affects only later reports and dashboard rows; existing notices are
    /// kept.
    /// </summary>
    public void PhoneToggleZeroSale() { _settings.IncludeNoSaleDealers = !_settings.IncludeNoSaleDealers; _dashboardRevision++; SaveSettings(); }
    public void PhoneToggleCustomerBreakdown() { _settings.IncludeCustomerBreakdown = !_settings.IncludeCustomerBreakdown; _dashboardRevision++; SaveSettings(); }
    public void PhoneSelectCadence(int hours) => SetCadence(hours);
    public void PhoneChangeTime(int hoursDelta, int minutesDelta) => ChangeTime(hoursDelta, minutesDelta);
    /// <summary>
    /// Turning tracking off drops pending completion captures, so stale prefix data is never used
    /// later; installed patches stay and simply stop recording. Turning it on lets OnUpdate install
    /// hooks if none exist yet.
    /// </summary>
    public void PhoneToggleTracking()
    {
        _settings.TrackingEnabled = !_settings.TrackingEnabled;
        _dashboardRevision++;
        _trackingArmedThisSession = _settings.TrackingEnabled;
        if (!_settings.TrackingEnabled)
        {
            _dealerContractsAtCompletion.Clear();
            _dealerBuyerNamesAtCompletion.Clear();
            _panelNotice = "Dealer tracking OFF. Scheduled report settings are unchanged.";
            _lastTrackingEvent = "Tracking turned OFF by player.";
        }
        else
        {
            _panelNotice = "Dealer tracking ON. Sale hooks will be activated automatically.";
            _lastTrackingEvent = _hooksInstalled ? "Tracking active; waiting for dealer sale." : "Tracking ON; connecting sale hooks.";
        }
        SaveSettings();
        MelonLogger.Msg("NDR tracking preference: " + (_settings.TrackingEnabled ? "ON" : "OFF"));
    }
    /// <summary>
    /// Only turns tracking on; it never switches it off.
    /// </summary>
    public void PhoneArmTracking() { if (!_settings.TrackingEnabled) PhoneToggleTracking(); }
    /// <summary>
    /// Performs a dashboard refresh; no message or notification is sent.
    /// </summary>
    public void PhoneSendTest() => PhoneRefreshDashboard();

    /// <summary>
    /// Invalid or unchanged cadences are ignored. A change resets the slot memory and then marks
    /// the slot due under the new cadence as delivered, so the first report comes from the next
    /// slot.
    /// </summary>
    private void SetCadence(int hours)
    {
        if (!ReportScheduler.IsAllowedCadence(hours)) return;
        if (_settings.CadenceHours == hours) return;
        _settings.CadenceHours = hours;
        _dashboardRevision++;
        _lastCheckedSlot = int.MinValue;
        SaveSettings();
        ConsumePassedClockSlot();
        _panelNotice = $"One clock schedule selected: every {hours}h. Next clock slot is eligible.";
    }

    /// <summary>
    /// Deltas are combined into minutes; for example hoursDelta 1 with minutesDelta -30 moves the
    /// time by 30 minutes. The helper returns minutes after midnight, so 270 becomes 04:30.
    /// </summary>
    private void ChangeTime(int hoursDelta, int minutesDelta)
    {
        int delta = hoursDelta * 60 + minutesDelta;
        if (delta == 0) return;
        int target = HalfHourSchedule.MoveToReachableHalfHour(
            _settings.ReportHour, _settings.ReportMinute, delta);
        SetTime(target / 60, target % 60);
    }
    /// <summary>
    /// An unreachable clock falls back to 04:00 before it is stored; like a cadence change, the
    /// slot already due is consumed.
    /// </summary>
    private void SetTime(int hour, int minute)
    {
        if (!ReportScheduler.IsReachableClock(hour, minute)) { hour = 4; minute = 0; }
        _settings.ReportHour = hour;
        _settings.ReportMinute = minute;
        _lastCheckedSlot = int.MinValue;
        _dashboardRevision++;
        SaveSettings();
        ConsumePassedClockSlot();
        _panelNotice = "24h report scheduled for " + ClockDisplay.FormatHourMinute(hour, minute) + " (in-game clock).";
    }

    /// <summary>
    /// Patches Contract.Complete and LoadManager.StartGame, and also Dealer.CompletedDeal when
    /// present; success then triggers the inventory and cash hooks. Missing types or methods just
    /// return, so OnUpdate retries five seconds later.
    /// </summary>
    private void TryInstallHooks()
    {
        if (_hooksInstalled || _harmony is null) return;
        MelonLogger.Msg("NDR HOOK TEST: resolving game types (exact assembly lookups).");
        // Types are looked up again here instead of relying on the cached fields, so all four are
        // checked together.
        _contractType = FindType("Il2CppScheduleOne.Quests.Contract", "ScheduleOne.Quests.Contract");
        _dealerType = FindType("Il2CppScheduleOne.Economy.Dealer", "ScheduleOne.Economy.Dealer");
        _timeType = FindType("Il2CppScheduleOne.GameTime.TimeManager", "ScheduleOne.GameTime.TimeManager");
        _loadType = FindType("Il2CppScheduleOne.Persistence.LoadManager", "ScheduleOne.Persistence.LoadManager");
        if (_contractType is null || _dealerType is null || _timeType is null || _loadType is null)
        {
            MelonLogger.Warning("NDR HOOK TEST: some game types not available yet.");
            return;
        }

        // The Complete overload with the fewest parameters is chosen.
        var contractComplete = _contractType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == "Complete" && !m.IsGenericMethod).OrderBy(m => m.GetParameters().Length).FirstOrDefault();
        // StartGame must take a SaveInfo-named type first; the overload with the most parameters
        // is chosen.
        var startGame = _loadType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == "StartGame" && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType.Name.Contains("SaveInfo", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(m => m.GetParameters().Length).FirstOrDefault();
        // This return does not set _hookFailed, so the attempt repeats on the next five-second
        // retry.
        if (contractComplete is null || startGame is null)
        {
            MelonLogger.Warning("NDR HOOK TEST: contract or save method unavailable.");
            return;
        }

        try
        {
            MelonLogger.Msg("NDR HOOK TEST: about to patch Contract.Complete.");
            _harmony.Patch(contractComplete, postfix: new HarmonyMethod(typeof(NightlyDealerReportsMod).GetMethod(nameof(AfterContractComplete), BindingFlags.NonPublic | BindingFlags.Static)!));
            MelonLogger.Msg("NDR HOOK TEST: Contract.Complete patch returned; about to patch LoadManager.StartGame.");
            _harmony.Patch(startGame, postfix: new HarmonyMethod(typeof(NightlyDealerReportsMod).GetMethod(nameof(AfterGameStart), BindingFlags.NonPublic | BindingFlags.Static)!));
            // Corroborate the quest callback with Dealer.CompletedDeal.
            var dealerComplete = _dealerType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "CompletedDeal" && m.GetParameters().Length == 0 && !m.IsGenericMethod);
            // Without CompletedDeal, only the contract postfix records sales.
            if (dealerComplete != null)
            {
                MelonLogger.Msg("NDR HOOK TEST: about to patch Dealer.CompletedDeal.");
                _harmony.Patch(dealerComplete,
                    prefix: new HarmonyMethod(typeof(NightlyDealerReportsMod).GetMethod(nameof(BeforeDealerCompletedDeal), BindingFlags.NonPublic | BindingFlags.Static)!),
                    postfix: new HarmonyMethod(typeof(NightlyDealerReportsMod).GetMethod(nameof(AfterDealerCompletedDeal), BindingFlags.NonPublic | BindingFlags.Static)!));
                MelonLogger.Msg("NDR HOOK TEST: Dealer.CompletedDeal hook installed.");
            }
            else MelonLogger.Warning("NDR: Dealer.CompletedDeal not found; relying on Contract.Complete.");
            // Set only after every required patch returned, so a throw above leaves it false.
            _hooksInstalled = true;
            _dashboardRevision++;
            // Runs once here; the _inventoryHooksAttempted flag prevents a second attempt from
            // OnUpdate.
            TryInstallInventoryAndCashHooks();
            _lastTrackingEvent = "Hooks active; waiting for dealer sale.";
            MelonLogger.Msg("NDR HOOK TEST: tracking hooks installed. " + contractComplete + " / " + startGame);
        }
        catch (Exception ex)
        {
            // UnpatchSelf removes every patch made under this Harmony id, including inventory,
            // cash and robbery patches installed earlier, so their flags are cleared and the
            // update loop installs them again. _hookFailed stops sale-hook retries for the session.
            _harmony.UnpatchSelf();
            _robberyHookInstalled = false; _inventoryHooksAttempted = false;
            _hookFailed = true;
            _lastTrackingEvent = "Hook error: see MelonLoader log (no retry this session)";
            MelonLogger.Error("Could not hook the game's API: " + ex);
        }
    }

    /// <summary>
    /// Static postfix on Contract.Complete; Harmony supplies the contract as __instance. Exceptions
    /// are caught so the game's completion is never disturbed.
    /// </summary>
    private static void AfterContractComplete(object __instance)
    {
        try
        {
            var mod = _current;
            if (mod is not null && mod._settings.TrackingEnabled)
            {
                // Counts every contract completion while tracking is on, before any player-dealer
                // check.
                mod._contractCompleteSignals++;
                // The dealer is marked dirty before the sale is recorded; RecordSale marks it
                // again after storing it.
                mod.MarkDealerDirtyFromContract(__instance);
                mod.RecordSale(__instance);
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("Sale recorder error: " + ex);
        }
    }

    /// <summary>
    /// Static prefix on Dealer.CompletedDeal; it runs before the game's method, while the dealer's
    /// current contract can still be read.
    /// </summary>
    private static void BeforeDealerCompletedDeal(object __instance)
    {
        try
        {
            var mod = _current;
            if (mod is not null && mod._settings.TrackingEnabled) mod.CaptureDealerContract(__instance);
        }
        catch (Exception ex) { MelonLogger.Warning("Dealer pre-completion capture failed: " + ex.Message); }
    }

    /// <summary>
    /// Postfix of the same call; RecordDealerCompletedDeal consumes what the prefix captured.
    /// </summary>
    private static void AfterDealerCompletedDeal(object __instance)
    {
        try
        {
            var mod = _current;
            if (mod is null || !mod._settings.TrackingEnabled) return;
            mod._dealerCompleteSignals++;
            mod.RecordDealerCompletedDeal(__instance);
            mod.MarkDealerDirty(__instance);
        }
        catch (Exception ex) { MelonLogger.Warning("Dealer completion callback failed: " + ex); }
    }

    /// <summary>
    /// Contracts without a readable dealer are ignored here.
    /// </summary>
    private void MarkDealerDirtyFromContract(object contract)
    {
        object? dealer = ContractDealer(contract);
        if (dealer != null) MarkDealerDirty(dealer);
    }

    /// <summary>
    /// Tries three member names and returns the first non-null value.
    /// </summary>
    private static object? ContractDealer(object contract) =>
        Read(contract, "Dealer") ?? Read(contract, "dealer") ?? Read(contract, "AssignedDealer");

    /// <summary>
    /// Dealers with no readable key are never marked.
    /// </summary>
    private void MarkDealerDirty(object dealer)
    {
        string key = DealerKey(dealer);
        if (key.Length > 0) _dirtyDealers.Add(key);
    }

    /// <summary>
    /// Only dealers already cached are marked; dealers never read are picked up by the next
    /// reconcile anyway.
    /// </summary>
    private void MarkAllDealersDirty()
    {
        foreach (var key in _dealerStates.Keys) _dirtyDealers.Add(key);
    }

    /// <summary>
    /// Patches ItemSlot quantity and stored-item mutators and Dealer cash mutators with postfixes
    /// that mark a dealer dirty. Each patch is attempted on its own; failures skip only that
    /// method.
    /// </summary>
    private void TryInstallInventoryAndCashHooks()
    {
        if (_inventoryHooksAttempted || _harmony is null) return;
        // Set before anything else, so the attempt runs once even if it stops halfway.
        _inventoryHooksAttempted = true;
        Type? slotType = FindType("Il2CppScheduleOne.ItemFramework.ItemSlot", "ScheduleOne.ItemFramework.ItemSlot");
        int slotHooks = 0, cashHooks = 0;
        if (slotType != null)
        {
            // Methods are deduplicated by signature text, so an overload returned twice by
            // reflection is patched once.
            var candidates = slotType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => !m.IsGenericMethod && !m.IsAbstract && (m.Name == "ChangeQuantity" ||
                    m.Name == "SetStoredItem" || m.Name == "ClearStoredItem" || m.Name == "SetQuantity"))
                .GroupBy(m => m.ToString(), StringComparer.Ordinal).Select(g => g.First());
            foreach (var method in candidates)
            {
                try
                {
                    _harmony.Patch(method, postfix: new HarmonyMethod(typeof(NightlyDealerReportsMod)
                        .GetMethod(nameof(AfterItemSlotMutation), BindingFlags.NonPublic | BindingFlags.Static)!));
                    slotHooks++;
                }
                catch (Exception hookEx)
                {
                    MelonLogger.Warning("DealerReports: optional slot hook skipped: " + hookEx.GetBaseException().Message);
                }
            }
        }
        if (_dealerType != null)
        {
            var cashCandidates = _dealerType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => !m.IsGenericMethod && !m.IsAbstract && (m.Name == "SetCash" || m.Name == "ChangeCash" ||
                    m.Name == "AddCash" || m.Name == "SetCashAmount" || m.Name == "ChangeCashAmount"))
                .GroupBy(m => m.ToString(), StringComparer.Ordinal).Select(g => g.First());
            foreach (var method in cashCandidates)
            {
                try
                {
                    _harmony.Patch(method, postfix: new HarmonyMethod(typeof(NightlyDealerReportsMod)
                        .GetMethod(nameof(AfterDealerCashMutation), BindingFlags.NonPublic | BindingFlags.Static)!));
                    cashHooks++;
                }
                catch (Exception hookEx)
                {
                    MelonLogger.Warning("DealerReports: optional cash hook skipped: " + hookEx.GetBaseException().Message);
                }
            }
        }
        // Slot owners are recorded only if a slot hook exists to consult them.
        _slotMutationHookActive = slotHooks > 0;
        MelonLogger.Msg($"DealerReports event hooks: {slotHooks} inventory, {cashHooks} cash; separate cartel hook pending; 30-minute fallback remains active.");
    }

    /// <summary>
    /// Installs the TryRobDealer prefix and postfix; it needs a save and the Dealer type, and
    /// OnUpdate retries every 30 seconds until it succeeds.
    /// </summary>
    private void TryInstallRobberyHook()
    {
        if (_robberyHookInstalled || _harmony is null || !_hasSave || _dealerType is null) return;
        // Only the parameterless, non-generic overload is accepted.
        var method = _dealerType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(m => m.Name == "TryRobDealer" && m.GetParameters().Length == 0 && !m.IsGenericMethod);
        if (method is null)
        {
            if (!_robberyHookMissingLogged)
            {
                _robberyHookMissingLogged = true;
                MelonLogger.Warning("DealerReports: Dealer.TryRobDealer() unavailable on current game build. Robbery loss classification disabled until this event is found.");
            }
            return;
        }
        try
        {
            _harmony.Patch(method,
                prefix: new HarmonyMethod(typeof(NightlyDealerReportsMod).GetMethod(nameof(BeforeCartelRobberyAttempt), BindingFlags.NonPublic | BindingFlags.Static)!),
                postfix: new HarmonyMethod(typeof(NightlyDealerReportsMod).GetMethod(nameof(AfterCartelRobberyAttempt), BindingFlags.NonPublic | BindingFlags.Static)!));
            _robberyHookInstalled = true;
            MelonLogger.Msg("DealerReports cartel robbery hook installed: " + method.DeclaringType?.FullName + "." + method.Name);
        }
        catch (Exception ex) { MelonLogger.Warning("DealerReports robbery hook deferred: " + ex.GetBaseException().Message); }
    }
    /// <summary>
    /// Attributes a slot change to a dealer only through the pointer map; slots ReadStock never
    /// visited, such as other inventories, are ignored.
    /// </summary>
    private static void AfterItemSlotMutation(object __instance)
    {
        try
        {
            var mod = _current;
            if (mod is null || !mod._hasSave) return;
            // A zero pointer means the wrapper has no readable native pointer, and the event is
            // dropped.
            long pointer = NativePointer(__instance);
            if (pointer != 0 && mod._dealerSlotOwners.TryGetValue(pointer, out var key))
                mod._dirtyDealers.Add(key);
        }
        catch
        {
            // Vanilla inventory mutation must never fail because a telemetry
            // callback ran on a partially torn-down Il2Cpp object.
        }
    }
    /// <summary>
    /// The patched method belongs to Dealer, so __instance is the dealer itself; every exception is
    /// swallowed.
    /// </summary>
    private static void AfterDealerCashMutation(object __instance) { try { _current?.MarkDealerDirty(__instance); } catch { } }

    /// <summary>
    /// Captures the baseline before the game's robbery code runs.
    /// </summary>
    private static void BeforeCartelRobberyAttempt(object __instance)
    {
        try { _current?.CaptureRobberyBaseline(__instance); }
        catch (Exception ex) { MelonLogger.Warning("Robbery baseline unavailable: " + ex.Message); }
    }

    /// <summary>
    /// The first listed member that converts to decimal gives the cash; null means no member
    /// qualified.
    /// </summary>
    private decimal? ReadDealerCashValue(object dealer)
    {
        foreach (string name in new[] { "Cash", "cash", "CashAmount", "CashHeld", "Money", "CurrentCash", "CashBalance" })
        {
            var value = Read(dealer, name);
            if (value != null && TryDec(value, out decimal cash)) return cash;
        }
        return null;
    }

    /// <summary>
    /// Clears every robbery capture field, including the pending reconcile passes.
    /// </summary>
    private void ResetRobberyCapture() { _robberyCaptureValid = false; _robberyReconcilePasses = 0; _robberyCashBefore.Clear(); _robberyStockBefore.Clear(); _robberyStockSprites.Clear(); _robberyTargetKey = ""; }
    /// <summary>
    /// Only player dealers are captured. A capture still pending is finalized first, so two robbery
    /// attempts never share a baseline.
    /// </summary>
    private void CaptureRobberyBaseline(object instance)
    {
        // Snapshot the targeted dealer's cash and stock before the robbery
        // attempt so the loss can be measured once the game settles it.
        if (!_hasSave || _dealerType == null || !IsPlayerDealer(instance)) return;
        if (_robberyCaptureValid) FinalizeRobberyCapture();
        ResetRobberyCapture();
        // The sale count marks where the comparison window starts; sales appended after it are
        // treated as sold during the robbery.
        _robberyInitialSaleCount = _ledger.Sales.Count;
        _robberyCaptureDay = _ledger.BusinessDayId;
        // The capture clock becomes the robbery record's time.
        _robberyCaptureTime = _ledger.LastObservedHhmm;
        string key = DealerKey(instance);
        // A dealer without a key cannot be compared later, so the capture stops; the reset above
        // has already left it invalid.
        if (key.Length == 0) return;
        _robberyTargetKey = key;
        // A missing cash reading just leaves no cash baseline; stock can still be compared.
        decimal? cash = ReadDealerCashValue(instance);
        if (cash.HasValue) _robberyCashBefore[key] = cash.Value;
        var stock = ReadStock(instance);
        if (stock.Reliable)
        {
            // Units are summed per product across package sizes, case-insensitively, and only from
            // entries with a known unit value.
            _robberyStockBefore[key] = stock.Entries.Where(e => e.ProductUnits.HasValue).GroupBy(e => e.Product, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.ProductUnits!.Value), StringComparer.OrdinalIgnoreCase);
            // The first icon per product is kept for the robbery record.
            _robberyStockSprites[key] = stock.Entries.Where(e => e.Icon != null).GroupBy(e => e.Product, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Icon, StringComparer.OrdinalIgnoreCase);
        }
        // Without a cash or stock baseline there is nothing to compare, and the postfix schedules
        // no passes.
        _robberyCaptureValid = _robberyCashBefore.Count > 0 || _robberyStockBefore.Count > 0;
        if (_robberyCaptureValid) MelonLogger.Msg("DealerReports: Dealer.TryRobDealer observed for " + key + "; pre-event snapshot captured.");
    }

    /// <summary>
    /// Compares the captured baseline with the dealer's current cash and stock, after subtracting
    /// sales made in between, and records a robbery only if something went missing. A capture from
    /// a previous business day is discarded.
    /// </summary>
    private void FinalizeRobberyCapture()
    {
        if (!_robberyCaptureValid || _robberyCaptureDay != _ledger.BusinessDayId)
        { ResetRobberyCapture(); return; }
        var candidates = new List<(string Key, decimal Cash, List<ProductRecord> Items)>();
        // Skip starts after the sales that existed at capture time; Math.Min guards against a
        // ledger that has since shrunk.
        var window = _ledger.Sales.Skip(Math.Min(_robberyInitialSaleCount, _ledger.Sales.Count)).Where(s => s.BusinessDay == _robberyCaptureDay).ToList();
        foreach (var dealer in GetPlayerDealers())
        {
            string key = DealerKey(dealer);
            if (key.Length == 0) continue;
            // With a target key, only that dealer is compared.
            if (_robberyTargetKey.Length > 0 && key != _robberyTargetKey) continue;
            decimal cashLoss = 0m;
            // A cash increase counts as zero loss. Example: 500 before and 300 after gives 200
            // stolen.
            if (_robberyCashBefore.TryGetValue(key, out var before) && ReadDealerCashValue(dealer) is decimal after)
                cashLoss = Math.Max(0m, before - after);
            var items = new List<ProductRecord>();
            // Stock is compared only if a stock baseline exists and the new reading is reliable.
            if (_robberyStockBefore.TryGetValue(key, out var priorStock))
            {
                var afterStock = ReadStock(dealer);
                if (afterStock.Reliable)
                {
                    var now = afterStock.Entries.Where(e => e.ProductUnits.HasValue).GroupBy(e => e.Product, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.Sum(x => x.ProductUnits!.Value), StringComparer.OrdinalIgnoreCase);
                    foreach (var prior in priorStock)
                    {
                        // A product that disappeared entirely counts as zero now.
                        int current = now.TryGetValue(prior.Key, out var c) ? c : 0;
                        int sold = window.Where(s => s.DealerKey == key).SelectMany(s => s.Products ?? new()).Where(p => string.Equals(p.Product, prior.Key, StringComparison.OrdinalIgnoreCase)).Sum(p => p.Quantity);
                        // Example: 40 units before, 15 now, 20 sold in the window gives 40 - 15 -
                        // 20 = 5 missing; negative results clamp to zero.
                        int missing = Math.Max(0, prior.Value - current - sold);
                        if (missing > 0) items.Add(new ProductRecord { Product = prior.Key, Quantity = missing });
                    }
                }
            }
            // A dealer becomes a candidate only if cash or product actually went missing.
            if (cashLoss > 0m || items.Count > 0) candidates.Add((key, cashLoss, items));
        }
        // Without a target key, exactly one affected dealer is required; zero or several
        // candidates record nothing.
        if (_robberyTargetKey.Length == 0 && candidates.Count != 1)
        {
            if (candidates.Count > 1) MelonLogger.Warning("DealerReports: multiple affected dealers in one robbery window; uncertain theft classification skipped.");
            ResetRobberyCapture();
            return;
        }
        foreach (var candidate in candidates)
        {
            // A fresh id links the record to its icon map.
            string id = Guid.NewGuid().ToString("N");
            // The capture clock is preferred, falling back to the last observed one, and is
            // clamped to 0..2359.
            int time = Math.Clamp(_robberyCaptureTime >= 0 ? _robberyCaptureTime : _ledger.LastObservedHhmm, 0, 2359);
            long minute = ReportScheduler.BusinessAbsoluteMinutes(_ledger.BusinessDayId, time);
            int hour = time / 100;
            var record = new RobberyRecord { Id = id, DealerKey = candidate.Key, BusinessDay = _ledger.BusinessDayId,
                Time = time, BusinessMinute = minute, CashStolen = candidate.Cash, Items = candidate.Items };
            _ledger.CurrentDayRobberies.Add(record);
            // The icon map is copied because ResetRobberyCapture clears the source dictionary.
            if (_robberyStockSprites.TryGetValue(candidate.Key, out var stockSprites))
                _robberySprites[id] = new Dictionary<string, Sprite?>(stockSprites, StringComparer.OrdinalIgnoreCase);
            // Only stolen cash becomes an hourly loss; stolen items are kept on the record but
            // never reduce earnings.
            if (candidate.Cash > 0) _ledger.CurrentDayLosses.Add(new DealerHourlyLoss
                { DealerKey = candidate.Key, BusinessDay = _ledger.BusinessDayId, Hour = hour, Amount = candidate.Cash, BusinessMinute = minute });
            // The dealer is marked dirty so the next pass re-reads its stock and cash.
            _dashboardRevision++;
            _dirtyDealers.Add(candidate.Key);
            MelonLogger.Msg($"DealerReports: confirmed robbery for {candidate.Key}: cash={Money(candidate.Cash)}, stolen product types={candidate.Items.Count}.");
        }
        ResetRobberyCapture();
    }

    private static void AfterCartelRobberyAttempt()
    {
        try
        {
            var mod = _current;
            // Acts only when the prefix captured a valid baseline; otherwise the robbery attempt
            // is ignored.
            if (mod is null || !mod._hasSave || !mod._robberyCaptureValid) return;
            // Do not infer a robbery from the method call itself. Several
            // reconciliation passes follow this call so the game can settle
            // cash and items, while completed sales in the same window reduce
            // the expected stock.
            mod._robberyReconcilePasses = 4;
            // The first pass waits 1.5 s; later passes wait 3 s each, as set in OnUpdate.
            mod._robberyReconcileAfterMs = Environment.TickCount64 + 1500;
        }
        catch
        {
            // Robberies should never depend on DealerReports accounting.
        }
    }

    /// <summary>
    /// IL2CPP wrappers expose their native address as Pointer; it gives a stable dictionary key for
    /// the same native slot.
    /// </summary>
    private static long NativePointer(object value)
    {
        var pointer = Read(value, "Pointer");
        // Any other type, or a missing member, yields 0, which callers treat as no pointer.
        return pointer is IntPtr ptr ? ptr.ToInt64() : 0;
    }
    /// <summary>
    /// Recorded only while a slot mutation hook exists; a later reading for the same pointer
    /// overwrites the owner.
    /// </summary>
    private void RememberDealerSlot(object slot, string dealerKey)
    {
        // Without slot hooks nothing would consult the map.
        if (!_slotMutationHookActive) return;
        long pointer = NativePointer(slot);
        if (pointer != 0) _dealerSlotOwners[pointer] = dealerKey;
    }

    /// <summary>
    /// Re-reads dealer stock and cash into the cache. A full pass reads every player dealer and
    /// prunes vanished ones; a partial pass reads only dirty dealers and those not yet cached.
    /// </summary>
    private void ReconcileDealerSnapshots(bool full)
    {
        if (!_hasSave) return;
        // A full pass rebuilds the slot map from scratch, since ReadStock re-registers the slots
        // of every dealer it reads.
        if (full) _dealerSlotOwners.Clear();
        var changed = new HashSet<string>(StringComparer.Ordinal);
        var currentKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dealer in GetPlayerDealers())
        {
            string key = DealerKey(dealer);
            if (key.Length == 0) continue;
            currentKeys.Add(key);
            // In a partial pass, a clean dealer that is already cached keeps its snapshot.
            if (!full && !_dirtyDealers.Contains(key) && _dealerStates.ContainsKey(key)) continue;
            var stock = ReadStock(dealer);
            string cash = CashLine(dealer);
            // The signature covers each entry's product, package, item count and units per item,
            // plus reliability and warnings, so any of them changing counts as a change.
            string signature = string.Join("|", stock.Entries.Select(e => e.Product + ":" + e.Package +
                ":" + e.Items + ":" + e.UnitsPerItem)) + ";" + stock.Reliable + ";" +
                string.Join(";", stock.Warnings);
            // The revision moves only when the stock signature or the cash text differs from the
            // cache.
            if (!_dealerStates.TryGetValue(key, out var existing) ||
                existing.Signature != signature || existing.Cash != cash)
                _dashboardRevision++;
            // The entry is replaced even when unchanged, and the dealer is still added to changed,
            // so low-stock checks see every dealer read in this pass.
            _dealerStates[key] = new CachedDealerState { Stock = stock, Cash = cash, Signature = signature };
            changed.Add(key);
        }
        // Every dirty mark is consumed, including marks for dealers that no longer appear in the
        // list.
        _dirtyDealers.Clear();
        if (full)
        {
            // Dealers no longer listed as player dealers lose their cached state.
            foreach (string key in _dealerStates.Keys.Where(k => !currentKeys.Contains(k)).ToArray())
            {
                _dealerStates.Remove(key);
                _dashboardRevision++;
            }
        }
        // Also runs with alerts off so CheckLowStockTransitions can clear existing notices.
        if (changed.Count > 0 || !_settings.LowStockAlerts) CheckLowStockTransitions(changed);
    }

    /// <summary>
    /// Captures the dealer's current contract and, if a real name resolves, the buyer name, before
    /// the game's completion code runs.
    /// </summary>
    private void CaptureDealerContract(object dealer)
    {
        string key = DealerKey(dealer);
        // Both member spellings are tried.
        object? contract = Read(dealer, "currentContract") ?? Read(dealer, "CurrentContract");
        if (key.Length == 0 || contract is null) return;
        _dealerContractsAtCompletion[key] = contract;
        // Read the buyer name at the Dealer boundary but store only computed display text.
        string buyer = ResolveBuyerName(contract, dealer);
        // A buyer without a real name removes any stale name left from an earlier deal.
        if (CustomerDeals.HasRealName(buyer)) _dealerBuyerNamesAtCompletion[key] = buyer;
        else _dealerBuyerNamesAtCompletion.Remove(key);
    }

    /// <summary>
    /// Takes and removes this dealer's captured contract and buyer, then falls back to reading the
    /// live contract.
    /// </summary>
    private void RecordDealerCompletedDeal(object dealer)
    {
        string key = DealerKey(dealer);
        // Both captures are removed whether or not they are used, so they cannot leak into a later
        // deal.
        _dealerContractsAtCompletion.TryGetValue(key, out var contract);
        _dealerContractsAtCompletion.Remove(key);
        _dealerBuyerNamesAtCompletion.TryGetValue(key, out var overtimeBuyerName);
        _dealerBuyerNamesAtCompletion.Remove(key);
        // Priority 1 adapts to the standard DealOverTimeOutcome, which clears
        // the public dealer.currentContract before calling Dealer.CompletedDeal.
        contract ??= Read(dealer, "currentContract") ?? Read(dealer, "CurrentContract");
        // With no contract from either source, only the diagnostic is updated.
        if (contract is null) { TrackingDiagnostic("Dealer.CompletedDeal fired but contract was unavailable", true); return; }
        // Passes the dealer explicitly, so RecordSale does not need to read it from the contract.
        RecordSale(contract, dealer, overtimeBuyerName);
    }

    /// <summary>
    /// Turns one completed player-dealer contract into a sale on the ledger. Both sale hooks end
    /// here for one deal, so a key already seen is not recorded again.
    /// </summary>
    private void RecordSale(object contract, object? dealer = null, string? buyerName = null)
    {
        // The types and the save binding are refreshed here too, because the patch can fire before
        // the update loop has done so.
        ResolveReportingTypes();
        // May bind the save or create a session-only ledger.
        if (!_hasSave) AttachToLoadedSession();
        if (!_hasSave || !TryGetGameTime(out int rawDay, out int hhmm))
        {
            TrackingDiagnostic("Completed deal seen without a loaded save or game time; not recorded.", true);
            return;
        }
        dealer ??= ContractDealer(contract);
        // Non-player dealers are ignored silently, with no diagnostic.
        if (dealer is null || !IsPlayerDealer(dealer)) return;
        // The clock is observed first, so a deal after 07:00 lands on the new sales day.
        long minute = ObserveBusinessTime(rawDay, hhmm);
        // The dealer key is read after the clock observation, which may have rolled the day and
        // cleared _seen.
        string dealerKey = DealerKey(dealer);
        string key = FirstString(contract, "GUID", "guid");
        // Without a contract GUID the key is the dealer key, raw day and clock joined by "|"; a
        // later GUID-less completion by the same dealer in the same in-game minute is treated as
        // already seen.
        if (key.Length == 0) key = dealerKey + "|" + rawDay + "|" + hhmm;
        // This is where the second of the two sale hooks stops for a deal already stored.
        if (_seen.Contains(key)) return;
        // Product ids are turned into display names through the registry; an unreadable quantity
        // counts as 0.
        var products = Elements(Read(Read(contract, "ProductList"), "entries"))
            .Select(e => new ProductRecord { Product = ResolveProductName(FirstString(e, "ProductID")), Quantity = Int(Read(e, "Quantity")) })
            .ToList();
        object? payment = Read(contract, "Payment");
        // GrossKnown separates a readable payment from a payment that merely defaulted to 0.
        bool grossKnown = payment != null && TryDec(payment, out _);
        decimal gross = Dec(payment);
        object? cut = Read(dealer, "Cut");
        // The share is gross × (1 − cut); for example gross 1000 with cut 0.2 gives 800. An
        // unreadable Cut leaves the share null, which marks totals partial.
        decimal? share = cut != null && TryDec(cut, out decimal cutFraction) ? gross - gross * cutFraction : null;
        // A buyer name captured at the Dealer boundary wins; otherwise the name is resolved from
        // the contract now.
        string customer = CustomerDeals.HasRealName(buyerName) ? buyerName!.Trim() : ResolveBuyerName(contract, dealer);
        if (!CustomerDeals.HasRealName(customer)) customer = "Unknown";
        // BusinessDay comes from the observed clock above, so a deal made after rollover is stored
        // on the new day.
        _ledger.Sales.Add(new SaleRecord
        {
            Key = key, DealerKey = dealerKey, Customer = customer, Products = products,
            Description = FirstString(contract, "Title"), BusinessDay = _ledger.BusinessDayId, BusinessMinute = minute,
            Day = rawDay, Time = hhmm, Quantity = products.Sum(p => p.Quantity),
            Gross = gross, GrossKnown = grossKnown, EstimatedPlayerShare = share
        });
        // Added only after the record is stored.
        _seen.Add(key);
        _recordedSales++;
        _dashboardRevision++;
        MarkDealerDirty(dealer);
        string dealerName = FirstString(dealer, "fullName", "FullName", "FirstName");
        TrackingDiagnostic($"Recorded sale: {(dealerName.Length > 0 ? dealerName : dealerKey)} -> {customer}, " +
            (grossKnown ? Money(gross) : "gross unknown") + ".", true);
    }

    /// <summary>
    /// Static postfix on LoadManager.StartGame; Harmony supplies the call's arguments, and the
    /// first one is the save info.
    /// </summary>
    private static void AfterGameStart(object[] __args)
    {
        // A call without arguments enters with null, which falls back to the LoadManager singleton
        // inside EnterSave.
        try { _current?.EnterSave(__args.Length > 0 ? __args[0] : null); }
        catch (Exception ex) { MelonLogger.Warning("Save load error: " + ex); }
    }

    /// <summary>
    /// Binds the running world to a ledger. When EnterSave cannot identify the save, it falls back
    /// to an empty RAM-only ledger so tracking can still run this session.
    /// </summary>
    private void AttachToLoadedSession()
    {
        // Returns early while no clock is readable, so a menu scene never creates a ledger.
        if (_hasSave || !TryGetGameTime(out _, out _)) return;
        if (_loadType == null) return;
        object? loadManager = ReadStatic(_loadType, "Instance");
        // The manager itself is passed as a last resort so EnterSave can still read
        // LoadedGameFolderPath from it.
        object? info = Read(loadManager, "ActiveSaveInfo") ?? Read(loadManager, "LoadedSaveInfo") ?? loadManager;
        EnterSave(info);
        // Any failure inside EnterSave, including an unreadable file, lands here and switches to
        // session-only mode.
        if (!_hasSave)
        {
            // Without a verified save key, keep a fresh RAM-only ledger for the
            // current process; nothing is written to disk.
            _ledger = new Ledger { SchemaVersion = 2 };
            _seen.Clear();
            _dealerStates.Clear(); _dirtyDealers.Clear(); _dealerSlotOwners.Clear(); _lastReconcileBucket = int.MinValue;
            _robberyReconcilePasses = 0;
            _robberyReconcileAfterMs = 0;
            _ledgerFile = "";
            _hasSave = true;
            _sessionOnlyLedger = true;
            MelonLogger.Warning("NDR: no save slot identity; using SESSION-ONLY sales ledger (not written to disk). Activity/Hourly will not survive reload.");
        }
    }

    /// <summary>
    /// Moves from the RAM ledger to the verified save's file once a save identity appears, merging
    /// current-day data. Any failure or day conflict restores the RAM ledger unchanged.
    /// </summary>
    private void TryUpgradeSessionOnlyLedger()
    {
        if (!_sessionOnlyLedger || _loadType == null) return;
        object? loadManager = ReadStatic(_loadType, "Instance");
        object? info = Read(loadManager, "ActiveSaveInfo") ?? Read(loadManager, "LoadedSaveInfo");
        // The same member names EnterSave uses are checked first, so the upgrade proceeds only
        // when EnterSave can likely identify the save.
        string saveHint = FirstString(info, "SavePath", "SaveFolderPath", "FolderPath", "SaveFolderName", "SaveName");
        if (string.IsNullOrWhiteSpace(saveHint)) saveHint = FirstString(loadManager, "LoadedGameFolderPath");
        // Without any identity hint the session stays RAM-only, and the check repeats ten seconds
        // later.
        if (string.IsNullOrWhiteSpace(saveHint)) return;
        // Keep the RAM ledger so it can be restored if the save cannot be verified.
        var backup = _ledger;
        // EnterSave replaces _ledger and clears _seen, which is why the backup reference is kept.
        EnterSave(info ?? loadManager);
        // On failure the RAM ledger comes back, and _seen is rebuilt from its sales, because
        // EnterSave cleared it.
        if (!_hasSave || _sessionOnlyLedger)
        {
            _ledger = backup; _hasSave = true; _sessionOnlyLedger = true; _ledgerFile = ""; _seen.Clear();
            foreach (var s in backup.Sales) _seen.Add(s.Key);
            return;
        }
        // Different save carried a prior-day ledger → never mix days.
        if (backup.BusinessDayId >= 0 && _ledger.BusinessDayId >= 0 && backup.BusinessDayId != _ledger.BusinessDayId)
        {
            // Both ledgers know their day and disagree, so nothing is merged and the RAM state is
            // restored.
            MelonLogger.Warning("NDR LEDGER: session-only day conflicts with persisted day; retaining RAM data without merging across days.");
            _ledger = backup; _hasSave = true; _sessionOnlyLedger = true; _ledgerFile = ""; _seen.Clear();
            foreach (var s in backup.Sales) _seen.Add(s.Key);
            return;
        }
        // Day unknown in session-only: adopt real day from persisted file.
        if (_ledger.BusinessDayId < 0)
        {
            // A loaded ledger without a day takes the RAM ledger's day and last clock.
            _ledger.BusinessDayId = backup.BusinessDayId;
            _ledger.LastObservedRawDay = backup.LastObservedRawDay;
            _ledger.LastObservedHhmm = backup.LastObservedHhmm;
        }
        int merged = 0;
        // Only current-day sales merge, and _seen.Add skips keys the loaded file already holds.
        foreach (var s in backup.Sales)
            if (s.BusinessDay == _ledger.BusinessDayId && _seen.Add(s.Key)) { _ledger.Sales.Add(s); merged++; }
        // Losses have no id, so they are appended without a duplicate check.
        foreach (var l in backup.CurrentDayLosses.Where(l => l.BusinessDay == _ledger.BusinessDayId)) _ledger.CurrentDayLosses.Add(l);
        foreach (var r in backup.CurrentDayRobberies.Where(r => r.BusinessDay == _ledger.BusinessDayId && !_ledger.CurrentDayRobberies.Any(x => x.Id == r.Id))) _ledger.CurrentDayRobberies.Add(r);
        // Only negative RAM deficits are copied, and only for dealers the file has no deficit for.
        foreach (var c in backup.CarryoverDeficits) if (c.Value < 0 && !_ledger.CarryoverDeficits.ContainsKey(c.Key)) _ledger.CarryoverDeficits[c.Key] = c.Value;
        // Notices and deliveries are deduplicated by dealer, day and slot (or product); entries
        // already in the file win.
        foreach (var n in backup.ReportNotices.Where(n => n.BusinessDay == _ledger.BusinessDayId && !_ledger.ReportNotices.Any(x => x.DealerKey == n.DealerKey && x.SlotMinute == n.SlotMinute && x.BusinessDay == n.BusinessDay))) _ledger.ReportNotices.Add(n);
        foreach (var n in backup.LowStockNotices.Where(n => n.BusinessDay == _ledger.BusinessDayId && !_ledger.LowStockNotices.Any(x => x.DealerKey == n.DealerKey && x.Product == n.Product && x.BusinessDay == n.BusinessDay))) _ledger.LowStockNotices.Add(n);
        foreach (var d in backup.Deliveries.Where(d => d.BusinessDay == _ledger.BusinessDayId && !_ledger.Deliveries.Any(x => x.DealerKey == d.DealerKey && x.SlotMinute == d.SlotMinute && x.BusinessDay == d.BusinessDay))) _ledger.Deliveries.Add(d);
        // SaveLedger is not called; the merged state reaches disk at the next game save.
        _dashboardRevision++;
        MelonLogger.Msg($"NDR LEDGER: RAM-only tracking reattached to verified save; merged {merged} current-day sale(s).");
    }

    /// <summary>
    /// Remaps a ledger whose day numbering predates DayIdBasis 1. Current-day records move to the
    /// corrected day, archived history is set aside in the unaligned lists, and a failed backup
    /// blocks the migration.
    /// </summary>
    private bool AlignLegacyLedgerDay()
    {
        // A ledger already on basis 1 passes unchanged.
        if (_ledger.DayIdBasis == 1) return true;
        int oldDay = _ledger.BusinessDayId;
        // The corrected day is derived from the last raw day and clock stored in the ledger.
        int migratedDay = ReportScheduler.AlignCheckpointDay(
            oldDay, _ledger.LastObservedRawDay, _ledger.LastObservedHhmm);
        // Records are moved only when both days are valid and actually differ.
        if (oldDay >= 0 && migratedDay >= 0 && oldDay != migratedDay)
        {
            // Preserve the potentially corrupted legacy bucket before remapping.
            if (File.Exists(_ledgerFile))
            {
                // A fixed backup file name beside the ledger, separate from the legacy-schema
                // backup.
                string backup = _ledgerFile + ".pre-v284-dayfix.json";
                // An existing backup is never overwritten, so the first copy made stays intact.
                try { if (!File.Exists(backup)) File.Copy(_ledgerFile, backup); }
                catch (Exception ex)
                {
                    MelonLogger.Warning("NDR DAY ALIGN: legacy checkpoint backup failed; refusing unsafe migration: " + ex.Message);
                    return false;
                }
            }
            int sales = 0;
            // Business minutes are recomputed from each sale's clock on the new day.
            foreach (var s in _ledger.Sales.Where(s => s.BusinessDay == oldDay)) { s.BusinessDay = migratedDay;
                s.BusinessMinute = ReportScheduler.BusinessAbsoluteMinutes(migratedDay, s.Time); sales++; }
            foreach (var d in _ledger.Deliveries.Where(d => d.BusinessDay == oldDay)) d.BusinessDay = migratedDay;
            foreach (var n in _ledger.ReportNotices.Where(n => n.BusinessDay == oldDay)) n.BusinessDay = migratedDay;
            foreach (var n in _ledger.LowStockNotices.Where(n => n.BusinessDay == oldDay)) n.BusinessDay = migratedDay;
            foreach (var l in _ledger.CurrentDayLosses.Where(d => d.BusinessDay == oldDay)) l.BusinessDay = migratedDay;
            foreach (var r in _ledger.CurrentDayRobberies.Where(d => d.BusinessDay == oldDay)) r.BusinessDay = migratedDay;
            int preservedArchives = _ledger.DailyHistory.Count;
            // Archived rows cannot be re-dated reliably, so they are moved to
            // UnalignedDailyHistory instead of being remapped or deleted.
            _ledger.UnalignedDailyHistory.AddRange(_ledger.DailyHistory);
            _ledger.DailyHistory.Clear();
            _ledger.UnalignedCompletedDays.AddRange(_ledger.ObservedCompletedDays);
            _ledger.ObservedCompletedDays.Clear();
            _ledger.BusinessDayId = migratedDay;
            _dashboardRevision++;
            MelonLogger.Warning($"NDR DAY ALIGN: corrected stale business day {oldDay} -> " +
                $"game Day {migratedDay}; preserved {sales} current sale(s), quarantined " +
                $"{preservedArchives} undated archived dealer-day(s). Original JSON backed up.");
        }
        // Reached with or without a remap, so later loads skip the migration.
        _ledger.DayIdBasis = 1;
        return true;
    }

    /// <summary>
    /// Resets every per-save cache, finds a save identity, and loads or creates that save's ledger
    /// file. _hasSave becomes true only at the end, so any early return leaves the caller in an
    /// unbound state.
    /// </summary>
    private void EnterSave(object? saveInfo)
    {
        // Cached dealers, slot pointers and robbery state belong to the previous world and are
        // dropped.
        _dealerStates.Clear(); _dirtyDealers.Clear(); _dealerSlotOwners.Clear(); _lastReconcileBucket = int.MinValue;
        _robberyReconcilePasses = 0;
        _robberyReconcileAfterMs = 0;
        // Force a fresh hourly schedule evaluation reconstructed from the save.
        _lastClockRawDay = _lastClockHhmm = -1;
        _lastCheckedSlot = int.MinValue;
        _dashboardRevision++;
        // Cleared first, so sale recording and reconciling stop until this load succeeds.
        _hasSave = false;
        _seen.Clear();
        ResetRobberyCapture(); _robberySprites.Clear();
        // A new save always starts with a fresh ledger. Do not leak current
        // day/file state between saves.
        _ledger = new Ledger { SchemaVersion = 2 };
        _ledgerFile = "";
        _sessionOnlyLedger = false;
        // The next clock observation will use the load-time day rule.
        _awaitingFirstSaveClock = true;
        // saveInfo may already be a path string; otherwise folder or name members are read from
        // it.
        string saveFolder = saveInfo as string ?? FirstString(saveInfo, "SavePath", "SaveFolderPath", "FolderPath",
            "SaveFolderName", "SaveName");
        // Fallbacks in order: the LoadManager's loaded folder path, then a name built from the
        // slot number.
        if (string.IsNullOrWhiteSpace(saveFolder))
        {
            object? singleton = _loadType is null ? null : ReadStatic(_loadType, "Instance");
            saveFolder = FirstString(singleton, "LoadedGameFolderPath");
            if (string.IsNullOrWhiteSpace(saveFolder))
            {
                string slot = FirstString(Read(singleton, "ActiveSaveInfo") ?? saveInfo, "SaveSlotNumber");
                if (slot.Length > 0) saveFolder = "SaveGame_Slot_" + slot;
            }
        }
        // Without any identity the ledger stays empty and _hasSave stays false;
        // AttachToLoadedSession then switches to session-only mode.
        if (string.IsNullOrWhiteSpace(saveFolder))
        {
            MelonLogger.Warning("Cannot identify this save; reporting paused to prevent cross-save data mixing.");
            return;
        }
        // Rooted paths are normalized; relative names and slot names are used as they are.
        string canonical = Path.IsPathRooted(saveFolder) ? Path.GetFullPath(saveFolder) : saveFolder;
        // The identity is trimmed, upper-cased invariantly and hashed with SHA-256, and the first
        // 16 hex characters name the file, so paths differing only in case share one ledger.
        string fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(canonical.Trim().ToUpperInvariant()))).Substring(0, 16);
        _ledgerFile = Path.Combine(_folder, "ledger-" + fingerprint + ".json");
        _sessionOnlyLedger = false;
        MelonLogger.Msg($"NDR LEDGER: save fingerprint={fingerprint}; existing={File.Exists(_ledgerFile)}; identity source={(saveInfo is string ? "save-path" : "game-save-info/manager")}");
        if (File.Exists(_ledgerFile))
        {
            try
            {
                // A JSON null becomes a default ledger.
                _ledger = JsonSerializer.Deserialize<Ledger>(File.ReadAllText(_ledgerFile), _json) ?? new();
            }
            catch (Exception ex)
            {
                // An unreadable file keeps _hasSave false; since SaveLedger needs _hasSave, that
                // file is never overwritten by this session.
                MelonLogger.Warning("Unusable save ledger, reporting paused: " + ex.Message);
                return;
            }
        }
        // Ledgers written before some lists existed deserialize them as null; each one gets an
        // empty instance here.
        _ledger.Sales ??= new(); _ledger.Deliveries ??= new(); _ledger.ReportNotices ??= new(); _ledger.LowStockNotices ??= new(); _ledger.DailyHistory ??= new(); _ledger.CurrentDayLosses ??= new(); _ledger.CurrentDayRobberies ??= new(); _ledger.CarryoverDeficits ??= new(StringComparer.Ordinal); _ledger.ObservedCompletedDays ??= new(); _ledger.UnalignedDailyHistory ??= new(); _ledger.UnalignedCompletedDays ??= new(); ResetRobberyCapture();
        // A ledger of any schema other than 2 is replaced by a fresh one. Its file is copied to a
        // backup once, and the fresh ledger overwrites the file at the next checkpoint.
        if (_ledger.SchemaVersion != 2)
        {
            MelonLogger.Warning("NDR: retiring legacy multi-day ledger and old deliveries. Starting fresh current-day totals.");
            _ledger = new Ledger { SchemaVersion = 2 };
            try
            {
                string backup = _ledgerFile + ".legacy-backup";
                // The backup is made only if none exists yet; a failure is logged and the fresh
                // ledger is still used.
                if (File.Exists(_ledgerFile) && !File.Exists(backup)) File.Copy(_ledgerFile, backup);
            }
            catch (Exception backupEx) { MelonLogger.Warning("Legacy ledger backup unavailable: " + backupEx.Message); }
        }
        else
        {
            // A refused migration aborts the load, leaving _hasSave false.
            if (!AlignLegacyLedgerDay()) return;
            // Only current-day transactional records survive a load; DailyHistory and completed
            // days are left untouched.
            _ledger.Sales.RemoveAll(s => s.BusinessDay != _ledger.BusinessDayId);
            _ledger.Deliveries.RemoveAll(d => d.BusinessDay != _ledger.BusinessDayId);
            _ledger.ReportNotices.RemoveAll(d => d.BusinessDay != _ledger.BusinessDayId);
            _ledger.LowStockNotices.RemoveAll(d => d.BusinessDay != _ledger.BusinessDayId);
            _ledger.CurrentDayLosses.RemoveAll(d => d.BusinessDay != _ledger.BusinessDayId);
            _ledger.CurrentDayRobberies.RemoveAll(d => d.BusinessDay != _ledger.BusinessDayId);
            // Non-negative deficits are dropped, keeping the rule that stored deficits are
            // negative.
            foreach (string key in _ledger.CarryoverDeficits.Where(x => x.Value >= 0).Select(x => x.Key).ToList()) _ledger.CarryoverDeficits.Remove(key);
        }
        // Dedup keys are rebuilt so sales replayed after load are not recorded twice.
        foreach (var sale in _ledger.Sales) _seen.Add(sale.Key);
        // Set last, after every early return point.
        _hasSave = true;
        MelonLogger.Msg($"NDR LEDGER: restored current-day={_ledger.BusinessDayId}, last-clock={_ledger.LastObservedRawDay}/{_ledger.LastObservedHhmm:D4}, " +
            $"sales={_ledger.Sales.Count}, archived-dealer-days={_ledger.DailyHistory.Count}, completed-days={_ledger.ObservedCompletedDays.Count}.");
    }

    /// <summary>
    /// Stores the text shown as PhoneTrackingStatus and optionally logs it.
    /// </summary>
    private void TrackingDiagnostic(string message, bool log)
    {
        _lastTrackingEvent = message;
        if (log) MelonLogger.Msg("NDR TRACK: " + message);
    }

    private static string ResolveBuyerName(object contract, object dealer)
    {
        // Prefer the NPC on the exact contract/dealer at completion time. Never
        // scan all zero-value AssignedCustomer shells; that contaminates labels
        // and is wrong once the players have multiple concurrent missions.
        foreach (object? candidate in new[] {
            Read(contract, "Customer"), Read(contract, "customer"), Read(contract, "AssignedCustomer"),
            Read(contract, "TargetCustomer"), Read(contract, "CustomerNPC"), Read(contract, "customerNPC"),
            Read(contract, "NPC"), Read(contract, "npc"), Read(Read(contract, "ContractInfo"), "Customer"),
            Read(dealer, "currentCustomer"), Read(dealer, "CurrentCustomer"), Read(dealer, "customer"), Read(dealer, "Customer") })
        {
            // The first candidate yielding a real name wins, so contract members outrank dealer
            // members.
            string name = ReadBuyerPersonName(candidate);
            if (CustomerDeals.HasRealName(name)) return name;
        }
        // Fallback: take a customer id from the contract and match it against the dealer's
        // assigned customers, case-insensitively.
        string id = FirstString(Read(contract, "Customer") ?? Read(contract, "customer"), "NPCID", "npcID", "CustomerID", "customerID", "ID");
        if (id.Length == 0) id = FirstString(contract, "CustomerID", "customerID", "CustomerId", "customerId", "NPCID", "npcID");
        if (id.Length > 0)
        {
            foreach (object customer in Elements(Read(dealer, "AssignedCustomers") ?? Read(dealer, "assignedCustomers")))
            {
                // The id is read from the customer's NPC first, then from the customer itself.
                string customerNpcId = FirstString(Read(customer, "NPC") ?? Read(customer, "npc"), "ID", "NPCID", "npcID", "GUID");
                if (customerNpcId.Length == 0) customerNpcId = FirstString(customer, "CustomerID", "NPCID", "ID");
                if (customerNpcId.Length > 0 && string.Equals(customerNpcId, id, StringComparison.OrdinalIgnoreCase))
                {
                    string name = ReadBuyerPersonName(customer);
                    if (CustomerDeals.HasRealName(name)) return name;
                }
            }
        }
        // Empty means no real name; callers substitute "Unknown".
        return "";
    }

    private static string ReadBuyerPersonName(object? candidate)
    {
        // A null candidate yields "".
        if (candidate is null) return "";
        // Contract.Customer is a Customer, whose public 'fullName' is the
        // wardrobe/backstory label (for example, Backpack). The real NPC is on
        // the customer/GameObject and exposes the person's public name.
        // Contract.Customer can be a placeholder even when this buyer is not
        // the contract's "AssignedCustomer"; resolve the concrete mission NPC.
        object? liveCustomer = ResolveNetworkObjectCustomer(candidate);
        // The NPC is looked for on the resolved component first, then on the candidate.
        object? npc = Read(liveCustomer, "NPC") ?? Read(liveCustomer, "npc") ?? Read(candidate, "NPC") ??
            Read(candidate, "npc") ?? Read(candidate, "Npc");
        // Sources are tried in order NPC, resolved component, then the candidate, skipping nulls.
        foreach (object source in new[] { npc, liveCustomer, candidate }.Where(x => x != null).Cast<object>())
        {
            // Full or display names win; otherwise first and last names are joined.
            string full = FirstString(source, "fullName", "FullName", "DisplayName", "displayName");
            if (CustomerDeals.HasRealName(full)) return full.Trim();
            string first = FirstString(source, "FirstName", "firstName");
            string last = FirstString(source, "LastName", "lastName", "Surname");
            string combined = (first + " " + last).Trim();
            if (CustomerDeals.HasRealName(combined)) return combined;
            // Last resort only: an NPC/Customer object name, but never a GameObject name.
            if (source is not GameObject && source is not Transform)
            {
                // Names containing "(Clone)" are rejected even when HasRealName accepts them.
                string objectName = FirstString(source, "name", "Name");
                if (CustomerDeals.HasRealName(objectName) && !objectName.Contains("(Clone)", StringComparison.OrdinalIgnoreCase))
                    return objectName.Trim();
            }
        }
        return "";
    }

    /// <summary>
    /// Finds the Customer component on the candidate or its GameObject by closing the generic
    /// GetComponent&lt;T&gt;() over the reflected Customer type. Returns null when the type, the
    /// GameObject or the component is missing.
    /// </summary>
    private static object? ResolveNetworkObjectCustomer(object? candidate)
    {
        // A candidate that is not a GameObject must expose gameObject; otherwise resolution stops.
        object? go = candidate is GameObject ? candidate : Read(candidate, "gameObject");
        if (go is null) return null;
        Type? customerType = FindType("Il2CppScheduleOne.Economy.Customer", "ScheduleOne.Economy.Customer");
        if (customerType is null) return null;
        // Resolve the Customer component explicitly through the generic
        // GetComponent<T>() on the candidate or its GameObject.
        foreach (object source in new[] { candidate, go })
        {
            try
            {
                // Only generic, parameterless GetComponent overloads qualify.
                foreach (var gc in source.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.Name == nameof(GameObject.GetComponent) && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 0))
                {
                    // Invocation failures are swallowed and the next overload or source is tried.
                    try { if (gc.MakeGenericMethod(customerType).Invoke(source, Array.Empty<object>()) is object typed) return typed; }
                    catch { }
                }
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Matches by reference, by Equals, or by equal DealerKey against the current player dealer
    /// list.
    /// </summary>
    private bool IsPlayerDealer(object dealer)
    {
        foreach (object candidate in GetPlayerDealers()) if (ReferenceEquals(candidate, dealer) || Equals(candidate, dealer) || DealerKey(candidate) == DealerKey(dealer)) return true;
        return false;
    }

    /// <summary>
    /// Reads the static AllPlayerDealers collection on each call; the result is a lazy sequence
    /// over the live game list.
    /// </summary>
    private IEnumerable<object> GetPlayerDealers() => _dealerType == null ? Enumerable.Empty<object>() : Elements(ReadStatic(_dealerType, "AllPlayerDealers"));

    /// <summary>
    /// Identity members are tried first and names after them; "" means unkeyable, and every caller
    /// skips such dealers.
    /// </summary>
    private static string DealerKey(object dealer)
    {
        string id = FirstString(dealer, "GUID", "NPCID", "NPCId", "ID");
        return id.Length > 0 ? id : FirstString(dealer, "fullName", "FullName", "FirstName");
    }

    /// <summary>
    /// Builds one dashboard row per player dealer from current-day ledger sales, cached stock and
    /// cash, and notice state. Any exception returns the rows built so far.
    /// </summary>
    public List<DealerDashboardView> PhoneDealerDashboard()
    {
        var rows = new List<DealerDashboardView>();
        try
        {
            // Observing the clock here means opening the phone can itself roll the business day.
            ResolveReportingTypes();
            if (!_hasSave) AttachToLoadedSession();
            if (_hasSave && TryGetGameTime(out int rawDay, out int hhmm)) ObserveBusinessTime(rawDay, hhmm);
            foreach (object dealer in GetPlayerDealers())
            {
                string key = DealerKey(dealer);
                if (key.Length == 0) continue;
                string name = FirstString(dealer, "fullName", "FullName", "FirstName");
                if (name.Length == 0) name = key;
                // Only completed, verified player sales belong in these balances.
                // Hired-contract upfront payment is not sales revenue.
                var sales = _hasSave ? _ledger.Sales.Where(x => x.DealerKey == key && x.BusinessDay == _ledger.BusinessDayId).ToList() : new();
                // All() is true on an empty list, so a dealer with no sales shows exact zero
                // totals instead of "Unavailable".
                bool grossExact = sales.All(x => x.GrossKnown), earningsExact = grossExact && sales.All(x => x.EstimatedPlayerShare.HasValue);
                decimal gross = sales.Sum(x => x.Gross), earnings = sales.Sum(x => x.EstimatedPlayerShare ?? 0m);
                // Product lines are sorted by total quantity, descending, then by name.
                var productLines = sales.SelectMany(x => x.Products ?? new())
                    .GroupBy(x => x.Product, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(x => x.Sum(y => y.Quantity)).ThenBy(x => x.Key)
                    .Select(x => $"{x.Key}: {x.Sum(y => y.Quantity)} sold").ToList();
                // A dealer never read is read now and marked dirty; its empty Signature then
                // differs from the next reconcile's signature, which bumps the revision.
                if (!_dealerStates.TryGetValue(key, out var cachedState))
                {
                    var initialStock = ReadStock(dealer);
                    cachedState = new CachedDealerState { Stock = initialStock, Cash = CashLine(dealer) };
                    _dealerStates[key] = cachedState;
                    _dirtyDealers.Add(key);
                }
                var stock = cachedState.Stock;
                // Summary lines and low-stock names both come from the cached snapshot, not from a
                // fresh read.
                var inventoryLines = StockSummaryLines(stock);
                // Empty when alerts are off or the snapshot is unreliable.
                var lowStock = LowStockProductSummaries(stock);
                // LatestUnreadReportTime takes the last unread notice in ledger order, and a
                // negative slot minute is shown as "wake-up".
                var unread = _ledger.ReportNotices.Where(n => n.BusinessDay == _ledger.BusinessDayId && n.DealerKey == key && n.HasNewSales && !n.Read).ToList();
                var latest = _ledger.ReportNotices.Where(n => n.BusinessDay == _ledger.BusinessDayId && n.DealerKey == key).OrderByDescending(n => n.SlotMinute).FirstOrDefault();
                // Customer lines are ordered by business minute; gross is passed only when known.
                var customerLines = sales
                    .OrderBy(x => x.BusinessMinute)
                    .Select(x => CustomerDeals.Format(x.Time, x.Customer, x.Products?.Select(p => (p.Product, p.Quantity)) ?? Enumerable.Empty<(string, int)>(), x.Description, x.GrossKnown ? x.Gross : null))
                    .ToList();
                rows.Add(new DealerDashboardView
                {
                    Key = key, Name = name, Deals = sales.Count, Units = sales.Sum(x => x.Quantity),
                    Gross = grossExact ? Money(gross) : "Unavailable",
                    PlayerShare = earningsExact ? Money(earnings) : "Unavailable",
                    CurrentCash = cachedState.Cash,
                    ProductLines = productLines.Count > 0 ? productLines : new() { "No products sold yet today" },
                    InventoryLines = inventoryLines.Count > 0 ? inventoryLines : new() { "No inventory information available" },
                    InventoryEntries = stock.Entries,
                    InventoryUnits = stock.TotalUnits,
                    InventoryReliable = stock.Reliable,
                    LowStock = lowStock.Count > 0,
                    LowStockProductNames = lowStock,
                    UnreadReports = unread.Count,
                    UnreadLowStock = _ledger.LowStockNotices.Count(n => n.BusinessDay == _ledger.BusinessDayId && n.DealerKey == key && !n.Read),
                    LatestReportTime = latest is null ? "Not yet scheduled" : ClockDisplay.FormatSlot(latest.SlotMinute),
                    LatestUnreadReportTime = unread.Count > 0
                        ? (unread[unread.Count - 1].SlotMinute < 0 ? "wake-up" : ClockDisplay.FormatSlot(unread[unread.Count - 1].SlotMinute))
                        : "",
                    CustomerLines = customerLines.Count > 0 ? customerLines : new() { "No completed customer deals yet" },
                });
            }
        }
        catch (Exception ex) { MelonLogger.Warning("DealerReports: dashboard snapshot unavailable: " + ex.GetBaseException().Message); }
        // Rows are returned even after a partial failure, and the failure is logged.
        return rows;
    }

    /// <summary>
    /// Marks the slot currently due as delivered for every dealer that lacks a delivery record,
    /// without creating notices, so a settings change never posts that slot. Later slots remain
    /// eligible.
    /// </summary>
    private void ConsumePassedClockSlot()
    {
        ResolveReportingTypes();
        if (!_hasSave) AttachToLoadedSession();
        if (!_hasSave || !TryGetGameTime(out int rawDay, out int hhmm)) return;
        // The day is aligned first so the delivery records land on the current business day.
        ObserveBusinessTime(rawDay, hhmm);
        int slot = ReportScheduler.LatestDueSlot(hhmm, _settings.CadenceHours, _settings.ReportHour, _settings.ReportMinute);
        // When nothing is due, nothing is consumed.
        if (slot < 0) return;
        if (_dealerType is null) _dealerType = FindType("Il2CppScheduleOne.Economy.Dealer", "ScheduleOne.Economy.Dealer");
        bool changed = false;

        foreach (object dealer in GetPlayerDealers())
        {
            string key = DealerKey(dealer);
            if (key.Length == 0) continue;
            // Migrate a persisted mid-slot preference change once: only a
            // currently due slot may be skipped; the next future slot stays eligible.
            if (_ledger.Deliveries.Any(r => r.BusinessDay == _ledger.BusinessDayId && r.SlotMinute == slot &&
                r.CadenceHours == _settings.CadenceHours && r.DealerKey == key)) continue;
            // Deliveries are keyed by dealer, day, slot and cadence, the same key PostAppReports
            // checks.
            _ledger.Deliveries.Add(new DeliveryRecord
            {
                DealerKey = key, BusinessDay = _ledger.BusinessDayId,
                SlotMinute = slot, CadenceHours = _settings.CadenceHours
            });
            changed = true;
        }
        // Logged only if at least one dealer was marked.
        if (changed) MelonLogger.Msg("NDR: preset changed mid-slot; skipped previously due clock slot " +
            ReportScheduler.ClockLabelForSlot(slot) + ".");
    }

    /// <summary>
    /// Records that a dealer's slot was handled under the current cadence; PostAppReports writes
    /// one record per dealer whether or not a notice was created.
    /// </summary>
    private void MarkClockDelivered(string dealerKey, int businessDay, int slot)
        => _ledger.Deliveries.Add(new DeliveryRecord { DealerKey = dealerKey, BusinessDay = businessDay,
            SlotMinute = slot, CadenceHours = _settings.CadenceHours });

    /// <summary>
    /// Returns one display line per low product, joining each of its package-size entries with " +
    /// " and the product's total units.
    /// </summary>
    private List<string> LowStockProductSummaries(DealerInventorySnapshot stock)
    {
        // Unreliable stock yields no lines, so uncertain counts never claim low stock.
        if (!_settings.LowStockAlerts || !stock.Reliable) return new();
        // Sum each product across every package size; entries without a
        // verified unit value count as zero.
        return LowStockProducts(
                stock.Entries.Select(x => (x.Product, x.ProductUnits ?? 0)),
                _settings.LowStockThreshold)
            .Select(x =>
            {
                var sizes = stock.Entries
                    .Where(e => string.Equals(e.Product, x.Product, StringComparison.OrdinalIgnoreCase))
                    .Select(e => FormatPackages(e.Items, e.Package));
                // The unit label is singular only for exactly 1.
                return $"{x.Product} • {string.Join(" + ", sizes)} left ({x.TotalUnits} {(x.TotalUnits == 1 ? "unit" : "units")})";
            })
            .ToList();
    }

    /// <summary>
    /// Product names are escaped for the phone's rich text; warnings follow the entries, and a
    /// placeholder line is added when there are none.
    /// </summary>
    private static List<string> StockSummaryLines(DealerInventorySnapshot stock)
    {
        var lines = stock.Entries
            .Select(x => Escape(x.Product) + ": " + FormatPackages(x.Items, x.Package) +
                (x.ProductUnits is null ? " (unit value unknown)" : $" = {x.ProductUnits.Value} units")).ToList();
        lines.AddRange(stock.Warnings);
        if (lines.Count == 0) lines.Add("No inventory in recognized slots");
        return lines;
    }

    /// <summary>
    /// Reads a dealer's inventory slots and groups them by product, package and units per item. Any
    /// unrecognised layout, unnamed item or unknown package size makes the snapshot unreliable,
    /// which suppresses low-stock alerts.
    /// </summary>
    private DealerInventorySnapshot ReadStock(object dealer)
    {
        // Starts reliable; individual problems below clear the flag.
        var result = new DealerInventorySnapshot { Reliable = true };
        // Several member names are tried because the inventory shape varies.
        object? inventory = Read(dealer, "Inventory") ?? Read(dealer, "inventory") ?? Read(dealer, "InventoryComponent") ?? Read(dealer, "DealerInventory");
        object? slots = Read(inventory, "ItemSlots") ?? Read(inventory, "itemSlots") ?? Read(inventory, "Slots") ??
                        Read(inventory, "slots") ?? Read(inventory, "Items") ?? Read(dealer, "ItemSlots") ??
                        Read(dealer, "InventorySlots") ?? inventory;
        // Anything without enumeration or a Count is not treated as slots.
        if (slots is null || !LooksLikeCollection(slots))
        {
            if (!_stockWarning)
            {
                MelonLogger.Warning("Dealer inventory API unavailable; low-stock warnings suppressed.");
                _stockWarning = true;
            }
            result.Reliable = false;
            result.Warnings.Add("Inventory unavailable (game API not recognized)");
            return result;
        }

        // Group by (product, package) and size the package from strong
        // evidence in order: name suffix → applied packaging object →
        // units-per-item metadata. The aggregate low-stock total is computed
        // later by summing the groups per product.
        var grouped = new Dictionary<string, DealerStockEntry>(StringComparer.OrdinalIgnoreCase);
        // The dealer key is computed once so every slot can be registered to it.
        string dealerKey = DealerKey(dealer);
        foreach (object slot in Elements(slots))
        {
            // Registered before the quantity check, so empty slots also map to the dealer and a
            // later fill marks it dirty.
            RememberDealerSlot(slot, dealerKey);
            object? item = Read(slot, "ItemInstance") ?? Read(slot, "Item") ?? Read(slot, "StoredItem") ??
                Read(slot, "item") ?? Call(slot, "GetItem");
            // When no item member exists, the slot itself is read as the item.
            item ??= slot;
            object? definition = Read(item, "Definition") ?? Read(item, "ItemDefinition");
            // The first readable quantity wins; unreadable values count as 0.
            int quantity = Int(Read(item, "Quantity") ?? Read(item, "Amount") ?? Read(slot, "Quantity") ?? Read(slot, "StackQuantity"));
            // Empty slots add no entry.
            if (quantity <= 0) continue;

            string product = FirstString(item, "Name", "name", "ProductName", "ItemName");
            if (product.Length == 0) product = FirstString(definition, "Name", "name", "ItemName");
            if (product.Length == 0) product = FirstString(item, "ID", "ItemID", "ProductID");
            // An unnamed item cannot be grouped, and the whole snapshot becomes unreliable.
            if (product.Length == 0) { result.Reliable = false; result.Warnings.Add("Unidentified stock present; low-stock alert withheld"); continue; }

            // A size suffix in the name outranks every other source of package size.
            bool suffixPackage = PackageUnits.TryParsePackagedName(product, out string cleanProduct, out int suffixUnits);
            object? appliedPackaging = Read(item, "AppliedPackaging") ?? Read(item, "Packaging")
                ?? Read(item, "PackagingType") ?? Read(item, "PackageType") ?? Read(item, "ContainerType")
                ?? Read(definition, "Packaging") ?? Read(definition, "PackagingType") ?? Read(definition, "PackageType");
            string packageHints = FirstString(appliedPackaging, "Name", "name", "PackagingName", "ID", "PackagingID")
                + " " + (appliedPackaging?.ToString() ?? "");
            string itemHints = FirstString(item, "ID", "ItemID", "ProductID")
                + " " + FirstString(definition, "ID", "ItemID") + " " + item.GetType().Name;
            // The package guess combines packaging hints, item ids and the runtime type name.
            string package = PackageUnits.RecognizePackage(packageHints, itemHints, product);
            int? unitsPerItem = PackageUnits.SizeOf(package);
            // The suffix size replaces whatever the package guess gave.
            if (suffixPackage) { unitsPerItem = suffixUnits; package = PackageUnits.PackageFromUnits(suffixUnits); }
            // The first readable size member wins; values outside 1..1000 are ignored below.
            int apiSize = Int(Read(item, "UnitSize") ?? Read(appliedPackaging, "UnitSize") ?? Read(item, "QuantityPerItem")
                ?? Read(item, "UnitsPerItem") ?? Read(item, "ProductQuantity")
                ?? Read(item, "ProductCount") ?? Read(appliedPackaging, "ProductQuantity") ?? Read(appliedPackaging, "Quantity")
                ?? Read(definition, "UnitSize") ?? Read(definition, "QuantityPerItem") ?? Read(definition, "UnitsPerItem")
                ?? Read(definition, "ProductQuantity"));
            // An API size is used only without a suffix; the package name changes only if the size
            // maps to a known package.
            if (!suffixPackage && apiSize is > 0 and <= 1000) { unitsPerItem = apiSize; string apiPackage = PackageUnits.PackageFromUnits(apiSize); if (apiPackage != "Unknown") package = apiPackage; }
            // The cleaned name, without its suffix, is used for grouping.
            if (suffixPackage) product = cleanProduct;
            // A raw API unit count needs no game-specific package name.
            if (package == "Unknown" && unitsPerItem is int rawUnits)
                package = rawUnits switch { 1 => "Baggie", 5 => "Jar", 20 => "Brick", _ => rawUnits + "-unit package" };
            // Unknown units make the snapshot unreliable, and the warning is added once per
            // snapshot.
            if (unitsPerItem is null)
            {
                // Never trust quantity alone: 1 brick is 20, not 1 product.
                result.Reliable = false;
                if (!result.Warnings.Contains("Unknown package size present; low-stock alert withheld"))
                    result.Warnings.Add("Unknown package size present; low-stock alert withheld");
            }
            // The unit separator character joins the key parts, so ordinary text in a product or
            // package name cannot make two keys collide.
            string key = product + "\u001F" + package + "\u001F" + (unitsPerItem?.ToString() ?? "?");
            // Slots of the same product and package add into one entry.
            if (!grouped.TryGetValue(key, out var entry))
            {
                entry = new DealerStockEntry
                {
                    Product = product, Package = package, UnitsPerItem = unitsPerItem,
                    Icon = FindGameItemSprite(item, definition)
                };
                grouped[key] = entry;
            }
            // Items counts stacked package items; product units come from the entry's units per
            // item.
            entry.Items += quantity;
            // The icon is retried when the first slot of the group had none.
            if (entry.Icon is null) entry.Icon = FindGameItemSprite(item, definition);
        }
        result.Entries = grouped.Values.OrderBy(x => x.Product, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Package, StringComparer.OrdinalIgnoreCase).ToList();
        // The total counts only entries with a known unit value.
        foreach (var entry in result.Entries)
            if (entry.ProductUnits is int units) result.TotalUnits += units;
        return result;
    }

    /// <summary>
    /// Sources in order: definition, item, product objects, then visuals; each tries common icon
    /// members and then a GetIcon call.
    /// </summary>
    private static Sprite? FindGameItemSprite(object? item, object? definition)
    {
        foreach (object? source in new[] { definition, item, Read(item, "Product"),
            Read(item, "ProductDefinition"), Read(definition, "Visuals") })
        {
            if (source is null) continue;
            foreach (string name in new[] { "Icon", "icon", "IconSprite", "ItemIcon", "Sprite", "sprite", "ProductIcon" })
            {
                object? value = Read(source, name);
                if (value is Sprite sprite) return sprite;
                // An Image with a sprite also counts.
                if (value is UnityEngine.UI.Image image && image.sprite != null) return image.sprite;
            }
            if (Call(source, "GetIcon") is Sprite iconSprite) return iconSprite;
        }
        return null;
    }

    /// <summary>
    /// Adds, updates and removes low-stock notices for the given dealers and raises one phone
    /// notification when new products become low. With alerts off, every notice is cleared.
    /// </summary>
    private void CheckLowStockTransitions(HashSet<string> affected)
    {
        if (!_hasSave) return;
        // With alerts off, existing notices are cleared and no dealer is evaluated.
        if (!_settings.LowStockAlerts)
        {
            // Preference changes stop future alerting; never poll hired
            // dealers merely to discard newly-created notices.
            if (_ledger.LowStockNotices.Count > 0) _ledger.LowStockNotices.Clear();
            return;
        }
        int newLowStockAlerts = 0;
        bool lowStockLedgerChanged = false;
        // Names are collected for every player dealer, not just affected ones, so the notification
        // can name all of today's notices.
        var dealerNames = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (object dealer in GetPlayerDealers())
        {
            string key = DealerKey(dealer);
            if (key.Length == 0) continue;
            string name = FirstString(dealer, "fullName", "FullName", "FirstName"); dealerNames[key] = name.Length > 0 ? name : key;
            // Only dealers read in this reconcile pass are evaluated.
            if (!affected.Contains(key) || !_dealerStates.TryGetValue(key, out var cachedState)) continue;
            var stock = cachedState.Stock;
            // Unreliable stock leaves that dealer's notices untouched.
            if (!stock.Reliable) continue;
            var currentLow = LowStockProducts(
                stock.Entries.Select(x => (x.Product, x.ProductUnits ?? 0)),
                _settings.LowStockThreshold);
            foreach (var product in currentLow)
            {
                // One notice per dealer, product and current day; a repeat low reading only
                // updates the unit count.
                var existing = _ledger.LowStockNotices.FirstOrDefault(n => n.DealerKey == key && n.BusinessDay == _ledger.BusinessDayId && string.Equals(n.Product, product.Product, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    _ledger.LowStockNotices.Add(new LowStockNotice { DealerKey = key, Product = product.Product, BusinessDay = _ledger.BusinessDayId, Units = product.TotalUnits });
                    newLowStockAlerts++;
                    lowStockLedgerChanged = true;
                }
                else if (existing.Units != product.TotalUnits)
                {
                    existing.Units = product.TotalUnits;
                    lowStockLedgerChanged = true;
                }
            }
            // Notices for products no longer low are removed, across all days for that dealer.
            if (_ledger.LowStockNotices.RemoveAll(n => n.DealerKey == key && !currentLow.Any(p => string.Equals(p.Product, n.Product, StringComparison.OrdinalIgnoreCase))) > 0)
                lowStockLedgerChanged = true;
        }
        if (lowStockLedgerChanged) _dashboardRevision++;
        // A notification fires only for newly created notices, not for unit updates.
        if (newLowStockAlerts > 0)
        {
            string subtitle = DealerAlertText.FormatLowStock(
                _ledger.LowStockNotices.Where(n => n.BusinessDay == _ledger.BusinessDayId)
                .Select(n => (n.DealerKey, dealerNames.TryGetValue(n.DealerKey, out var name) ? name : n.DealerKey)));
            MelonLogger.Msg($"NDR LOW STOCK: {newLowStockAlerts} product(s) crossed limit of {_settings.LowStockThreshold} units. Notification: {subtitle}");
            // An empty subtitle sends nothing.
            if (subtitle.Length > 0) NotifyGamePhone("DealerReports", subtitle);
        }
    }

    /// <summary>
    /// Delivers one slot to every player dealer without a delivery for it: it adds an in-app notice
    /// when the dealer had sales today or no-sale dealers are included, and records the delivery
    /// either way.
    /// </summary>
    private void PostAppReports(int businessDay, int slot)
    {
        int dealerCount = 0;
        int newReports = 0;
        foreach (object dealer in GetPlayerDealers())
        {
            // Counted before the key check, so unkeyable dealers still count as visible.
            dealerCount++;
            string key = DealerKey(dealer);
            if (key.Length == 0) continue;
            // Slot is keyed only to its civil day/time label: a new clock-due
            // slot is always a new report feature, independent of sales or delta.
            if (_ledger.Deliveries.Any(r => r.BusinessDay == businessDay && r.SlotMinute == slot &&
                r.CadenceHours == _settings.CadenceHours && r.DealerKey == key)) continue;
            // Sales today decide whether a notice exists at all; new sales decide whether it
            // counts as unread.
            bool hasSalesToday = _ledger.Sales.Any(s => s.DealerKey == key && s.BusinessDay == businessDay);
            // -1 means no earlier delivery today, and then every sale counts as new.
            int lastDeliveredSlot = _ledger.Deliveries.Where(r => r.DealerKey == key && r.BusinessDay == businessDay)
                .Select(r => r.SlotMinute).DefaultIfEmpty(-1).Max();
            // Example: day 3 with last slot 720 gives a threshold of 3 × 1440 + 720 = 5040, so
            // only sales after minute 5040 count as new.
            bool hasNewSales = _ledger.Sales.Any(s => s.DealerKey == key && s.BusinessDay == businessDay &&
                (lastDeliveredSlot < 0 || s.BusinessMinute > businessDay * 1440L + lastDeliveredSlot));
            if (hasSalesToday || _settings.IncludeNoSaleDealers)
            {
                // A notice without new sales is created already read, so it never raises the
                // badge.
                _ledger.ReportNotices.Add(new InAppReportNotice { DealerKey = key, BusinessDay = businessDay,
                    SlotMinute = slot, HasNewSales = hasNewSales, Read = !hasNewSales });
                if (hasNewSales) newReports++;
            }
            // Recorded even without a notice, so the slot is never posted twice.
            MarkClockDelivered(key, businessDay, slot);
            _lastScheduleEvent = "In-app report checked: " + key + " at " + (slot < 0 ? "wake-up" : ClockDisplay.FormatSlot(slot)) +
                (hasNewSales ? " • new sales" : " • no new sales");
        }
        // No dealers leaves the slot memory set; a later bucket retries PostAppReports.
        if (dealerCount == 0) NoteScheduleStatus("No hired dealers visible yet; next reconciliation will retry.");
        if (dealerCount > 0) _dashboardRevision++;
        // One aggregated notification per slot, worded by count.
        if (newReports > 0) NotifyGamePhone("DealerReports",
            newReports == 1 ? "A new dealer sales report is ready" : $"{newReports} dealer sales reports are ready");
    }

    /// <summary>
    /// Shows the game's own phone banner through reflection, skipped while the app is open or
    /// sounds are off. Any missing piece is logged once and the notice stays in the app.
    /// </summary>
    private void NotifyGamePhone(string title, string subtitle)
    {
        if (!_settings.Notify) return;
        try
        {
            // Skip the native banner while the app itself is open.
            if (DealerReportsPhoneApp.Active is { } active && active.IsOpen()) return;
            // Exact types across runtime variants; no unqualified tail match.
            Type? managerType = FindType("Il2CppScheduleOne.UI.Phone.NotificationsManager",
                "Il2CppScheduleOne.UI.NotificationsManager", "ScheduleOne.UI.Phone.NotificationsManager",
                "ScheduleOne.UI.NotificationsManager");
            // Four exact type names are tried in order.
            if (managerType is null) { LogNotificationFallback("NotificationsManager type not found"); return; }
            // The singleton is read first; FindObjectOfType(Type) is the fallback when it is
            // missing.
            object? manager = ReadStatic(managerType, "Instance");
            if (manager is null)
            {
                // On reload, the singleton may exist but not be active yet.
                foreach (MethodInfo finder in typeof(UnityEngine.Object).GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Where(m => m.Name == nameof(UnityEngine.Object.FindObjectOfType) &&
                        m.GetParameters().Length == 1 && !m.IsGenericMethod))
                {
                    try { manager = finder.Invoke(null, new object[] { managerType }); }
                    catch { }
                    if (manager != null) break;
                }
            }
            if (manager is null) { LogNotificationFallback("notification manager not active"); return; }
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
            // Only a five-parameter SendNotification with string title and subtitle is accepted.
            var send = managerType.GetMethods(flags).FirstOrDefault(m => m.Name == "SendNotification" && m.GetParameters().Length == 5);
            if (send is null) { LogNotificationFallback("SendNotification API changed"); return; }
            var parameters = send.GetParameters();
            if (parameters[0].ParameterType != typeof(string) || parameters[1].ParameterType != typeof(string))
            { LogNotificationFallback("notification signature changed"); return; }
            // Title, subtitle, the app sprite and two fixed values are passed in the method's own
            // parameter order.
            send.Invoke(manager, new object[] { title, subtitle, DealerReportsPhoneApp.NotificationSprite, 5f, true });
        }
        catch (Exception ex) { LogNotificationFallback(ex.GetBaseException().Message); }
    }

    /// <summary>
    /// After the first failure every later reason is dropped.
    /// </summary>
    private void LogNotificationFallback(string reason)
    {
        if (_notificationApiWarning) return;
        _notificationApiWarning = true;
        MelonLogger.Warning("DealerReports: native notification sound unavailable: " + reason + ". Reports/alerts remain in the app; no SMS fallback was sent.");
    }

    /// <summary>
    /// Formats the first readable cash member; returns explicit unavailable text instead of a zero
    /// amount when none converts.
    /// </summary>
    private string CashLine(object dealer)
    {
        foreach (string name in new[] { "Cash", "cash", "CashAmount", "CashHeld", "Money", "CurrentCash", "CashBalance" })
        {
            object? value = Read(dealer, name);
            if (value != null && TryDec(value, out decimal cash)) return DealerCashFormat.Display(cash);
        }
        if (!_cashWarning)
        {
            MelonLogger.Warning("Dealer cash property could not be identified; showing unavailable rather than a false $0.");
            _cashWarning = true;
        }
        return "Dealer cash unavailable (game API not recognized)";
    }

    /// <summary>
    /// Reads the TimeManager singleton's clock and elapsed days. Success needs a non-negative day
    /// and a clock the scheduler accepts; on failure both outputs stay -1.
    /// </summary>
    private bool TryGetGameTime(out int day, out int hhmm)
    {
        day = -1; hhmm = -1;
        // The Instance read is null until the type is known and the world has created the manager.
        object? manager = _timeType is null ? null : ReadStatic(_timeType, "Instance");
        if (manager is null)
        {
            if (!_timeWarning) { MelonLogger.Warning("TimeManager not ready; waiting for a world."); _timeWarning = true; }
            return false;
        }
        // Unreadable values become -1, which fails the check below.
        hhmm = Int(Read(manager, "CurrentTime"), -1); day = Int(Read(manager, "ElapsedDays"), -1);
        // Civil 07:00 is Day X, not 7 decimal hours from the previous midnight.
        return day >= 0 && ReportScheduler.ClockMinutes(hhmm) >= 0;
    }

    /// <summary>
    /// Looks up a display name through the registry's static GetItem(string); any miss or exception
    /// returns the id unchanged.
    /// </summary>
    private string ResolveProductName(string id)
    {
        // An empty id becomes "Unspecified".
        if (id.Length == 0) return "Unspecified";
        try
        {
            // Two registry namespaces are tried.
            var type = FindType("Il2CppScheduleOne.Registry", "ScheduleOne.Registry") ?? FindType("Il2CppScheduleOne.ItemFramework.Registry", "ScheduleOne.ItemFramework.Registry");
            var method = type?.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(x => x.Name == "GetItem" && x.GetParameters().Length == 1 && x.GetParameters()[0].ParameterType == typeof(string));
            var item = method?.Invoke(null, new object[] { id });
            string name = FirstString(item, "Name");
            return name.Length > 0 ? name : id;
        }
        catch { return id; }
    }

    /// <summary>
    /// Loads config.json, migrates old schedule keys, clamps every value into range, and writes the
    /// result back. When the file is missing, the defaults are written out.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            string path = Path.Combine(_folder, "config.json");
            if (File.Exists(path))
            {
                string json = File.ReadAllText(path);
                _settings = JsonSerializer.Deserialize<Settings>(json, _json) ?? new();
                // An unknown retention value falls back to 30 days.
                if (_settings.HistoryRetentionDays is not (0 or 7 or 14 or 30 or 100)) _settings.HistoryRetentionDays = 30;
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Migration runs only when the file has no CadenceHours key at all.
                if (!root.TryGetProperty(nameof(Settings.CadenceHours), out _))
                {
                    bool oldDaily = root.TryGetProperty("DailyClockEnabled", out var d) && d.ValueKind == JsonValueKind.True;
                    bool oldHourly = root.TryGetProperty("HourlyIntervalEnabled", out var h) && h.ValueKind == JsonValueKind.True;
                    int oldInterval = root.TryGetProperty("ReportIntervalHours", out var i) && i.TryGetInt32(out var v) ? v : 24;
                    // Example: old DailyClockEnabled true gives cadence 24 with reports on;
                    // otherwise ReportIntervalHours (24 when absent) is snapped with
                    // ClosestPreset.
                    _settings.CadenceHours = oldDaily ? 24 : ReportScheduler.ClosestPreset(oldInterval);
                    _settings.ClockReportsEnabled = oldDaily || oldHourly;
                    MelonLogger.Msg("NDR: migrated old dual schedules to a single anchored clock preset.");
                }
            }
            // App-only delivery is forced on every load.
            _settings.AppOnlyReports = true;
            _settings.LowStockThreshold = Math.Clamp(_settings.LowStockThreshold, 1, 500);
            _settings.GraphScaleMaximum = Math.Clamp(_settings.GraphScaleMaximum, 1000, 1000000);
            // A disallowed cadence falls back to 24 hours.
            if (!ReportScheduler.IsAllowedCadence(_settings.CadenceHours)) _settings.CadenceHours = 24;
            _settings.ReportHour = Math.Clamp(_settings.ReportHour, 0, 23);
            _settings.ReportMinute = Math.Clamp(_settings.ReportMinute, 0, 59);
            if (!ReportScheduler.IsReachableClock(_settings.ReportHour, _settings.ReportMinute))
            {
                // Fall back to the default 04:00 report; existing reachable
                // custom clocks remain untouched.
                _settings.ReportHour = 4;
                _settings.ReportMinute = 0;
            }
            // Always rewrites the file, so clamped and migrated values persist.
            SaveSettings();
        }
        catch (Exception ex) { MelonLogger.Warning("Config read failed, using defaults: " + ex.Message); }
    }
    /// <summary>
    /// Write failures are logged only; the in-memory settings stay in effect.
    /// </summary>
    private void SaveSettings()
    {
        try { File.WriteAllText(Path.Combine(_folder, "config.json"), JsonSerializer.Serialize(_settings, _json)); }
        catch (Exception ex) { MelonLogger.Warning("Couldn't save preferences: " + ex.Message); }
    }
    /// <summary>
    /// Writes the ledger only during a native save checkpoint, for a file-backed save. Returns true
    /// after a successful replace and false otherwise.
    /// </summary>
    private bool SaveLedger()
    {
        // Only the game's save-complete event may advance the checkpoint;
        // transactions continue to be appended in memory in between.
        if (!_checkpointInProgress || !_hasSave || _sessionOnlyLedger || _ledgerFile.Length == 0) return false;
        try
        {
            // Replace via temp file in the same directory.
            string tmp = _ledgerFile + ".tmp";
            // The full JSON is written to the temp file first; a failure there leaves the previous
            // ledger file untouched.
            File.WriteAllText(tmp, JsonSerializer.Serialize(_ledger, _json));
            // The overwrite move replaces the old file only after the new content is complete.
            File.Move(tmp, _ledgerFile, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("NDR LEDGER: native checkpoint failed: " + ex.Message);
            return false;
        }
    }
    /// <summary>
    /// Reflected IL2CPP lists may not implement IEnumerable, so a readable Count also qualifies.
    /// </summary>
    private static bool LooksLikeCollection(object? x) => x is System.Collections.IEnumerable || Read(x, nameof(List<object>.Count)) is not null;

    /// <summary>
    /// Only angle brackets are escaped, which is enough to stop rich-text tags in product names.
    /// </summary>
    private static string Escape(string x) => x.Replace("<", "&lt;").Replace(">", "&gt;");
    private static string Money(decimal d) => DealerCashFormat.Display(d);
    /// <summary>
    /// Invariant conversion; null or unconvertible values return the fallback. For example "12"
    /// gives 12 and a double 3.6 gives 4.
    /// </summary>
    private static int Int(object? value, int fallback = 0)
    {
        try { return value is null ? fallback : Convert.ToInt32(value, CultureInfo.InvariantCulture); } catch { return fallback; }
    }
    /// <summary>
    /// Unconvertible values become 0; TryDec lets callers tell that apart from a real zero.
    /// </summary>
    private static decimal Dec(object? value) => TryDec(value, out var d) ? d : 0;
    /// <summary>
    /// Strings parse with the invariant culture; any conversion exception gives false and 0.
    /// </summary>
    private static bool TryDec(object? value, out decimal result)
    {
        try { result = Convert.ToDecimal(value, CultureInfo.InvariantCulture); return true; }
        catch { result = 0; return false; }
    }
    /// <summary>
    /// Names are tried in order, each one across every loaded assembly; the first exact,
    /// case-sensitive match wins, and assemblies that throw are skipped.
    /// </summary>
    private static Type? FindType(params string[] names)
    {
        foreach (string name in names)
        {
            // Use only the exact runtime type names.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { if (assembly.GetType(name, false, false) is { } type) return type; }
                catch (Exception) { }
            }
        }
        return null;
    }
    /// <summary>
    /// Reads a property, then a field of the same name, public or not. A property that returns null
    /// falls through to the field; any reflection error yields null.
    /// </summary>
    private static object? Read(object? obj, string name)
    {
        if (obj is null) return null;
        try
        {
            var t = obj.GetType();
            // Property first, then field; any reflection failure reads as null.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var property = t.GetProperty(name, flags);
            var value = property?.GetValue(obj);
            if (value is null) value = t.GetField(name, flags)?.GetValue(obj);
            return value;
        }
        catch { return null; }
    }
    /// <summary>
    /// FlattenHierarchy lets inherited static singletons such as Instance be found on the derived
    /// type.
    /// </summary>
    private static object? ReadStatic(Type t, string name)
    {
        try
        {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
            var value = t.GetProperty(name, flags)?.GetValue(null);
            value ??= t.GetField(name, flags)?.GetValue(null);
            return value;
        }
        catch { return null; }
    }
    /// <summary>
    /// Returns the first member whose ToString is not blank, or "".
    /// </summary>
    private static string FirstString(object? obj, params string[] names)
    {
        foreach (string n in names)
        {
            var x = Read(obj, n)?.ToString() ?? "";
            if (!string.IsNullOrWhiteSpace(x)) return x;
        }
        return "";
    }
    /// <summary>
    /// Invokes the first public parameterless instance method with that name; null when absent or
    /// when it throws.
    /// </summary>
    private static object? Call(object? x, string name)
    {
        if (x is null) return null;
        try
        {
            var m = x.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(v => v.Name == name && v.GetParameters().Length == 0);
            return m?.Invoke(x, null);
        }
        catch { return null; }
    }
    /// <summary>
    /// Lazily yields the non-null elements of a list-like object. It is evaluated each time it is
    /// enumerated, so every pass reads the game state again.
    /// </summary>
    private static IEnumerable<object> Elements(object? collection)
    {
        if (collection is null) yield break;
        // Prefer Count plus the typed int indexer, which also covers IL2CPP lists.
        int count = Int(Read(collection, nameof(List<object>.Count)), -1);
        // A non-negative Count together with an int indexer is the preferred path.
        if (count >= 0)
        {
            // Use the typed indexer only; never synthesize non-existent slots.
            var indexer = collection.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(m => m.Name == "get_Item" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(int));
            if (indexer is not null)
            {
                // Null elements and indices whose getter throws are skipped.
                for (int i = 0; i < count; i++)
                {
                    object? value = null;
                    try { value = indexer.Invoke(collection, new object[] { i }); } catch { }
                    if (value is not null) yield return value;
                }
                yield break;
            }
        }
        // Falls back to plain enumeration when no Count or indexer is usable.
        if (collection is System.Collections.IEnumerable enumerable)
            foreach (var item in enumerable) if (item is not null) yield return item;
    }
}
