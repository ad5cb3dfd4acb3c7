using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using log4net;
using log4net.Appender;

namespace IxleVio {
	/// <summary>
	/// Class that contains global Sync Engine settings
	/// </summary>
	public class Settings {
		#region Private declarations
		/// <summary>
		/// Logger
		/// </summary>
		private static readonly ILog _log = LogManager.GetLogger(typeof(Settings));

		/// <summary>
		/// Path of the settings file
		/// </summary>
		private string _settingsFilepath;
		/// <summary>
		/// Lotus notes.ini file location
		/// </summary>
		private string _lotusIniFile;
		/// <summary>
		/// Indicating if local Lotus Notes DB is used
		/// </summary>
		private bool _isLocalDb;
		/// <summary>
		/// Lotus server name
		/// </summary>
		private string _lotusServer;
		/// <summary>
		/// Lotus database file name
		/// </summary>
		private string _lotusDatabase;
		/// <summary>
		/// Lotus ID file location
		/// </summary>
		private string _lotusIdFile;
		/// <summary>
		/// LotusPasswd: not to be serialized
		/// </summary>
		private string _lotusPasswdNotEncrypted;
		/// <summary>
		/// Encrypted Lotus Notes password (from serialization)
		/// </summary>
		private byte[] _lotusPasswdEncrypted;
		/// <summary>
		/// Lotus password temporary stored only in memory for the current session
		/// </summary>
		private string _sessionLotusPassword;
		/// <summary>
		/// Google account name
		/// </summary>
		private string _googleUser;
		/// <summary>
		/// Unencrypted Google account password placed in by GUI/CLI
		/// </summary>
		private string _googlePasswdNotEncrypted;
		/// <summary>
		/// Encrypted Google password (from serialization)
		/// </summary>
		private byte[] _googlePasswdEncrypted;
		/// <summary>
		/// Google password temporary stored only in memory for the current session
		/// </summary>
		private string _sessionGooglePassword;
		/// <summary>
		/// Autosync enabled
		/// </summary>
		private bool _autoSync = false;
		/// <summary>
		/// Autostart Sync engine enabled
		/// </summary>
		private bool _autoStart = true;
		/// <summary>
		/// Autosync Interval
		/// </summary>
		private int _autoSyncInterval = 10;
		/// <summary>
		/// Minimize on close
		/// </summary>
		private bool _minimizeOnClose = true;
		/// <summary>
		/// Minimize on start
		/// </summary>
		private bool _minimizeOnStart = false;
		/// <summary>
		/// Sync Calendar
		/// </summary>
		private bool _calendarEnabled = true;
		/// <summary>
		/// Restore only, remove from google caledar entries not existing in Lotus
		/// </summary>
		private bool _oneWayRestore = false;
		/// <summary>
		/// Google calendar selected for sync
		/// </summary>
		private List<AldeMexKeyValuePair<string,AldeMexKeyValuePair<string, DateTime>>> _calendarsChecked = new List<AldeMexKeyValuePair<string,AldeMexKeyValuePair<string, DateTime>>>();
		/// <summary>
		/// Google calendar(s) selected for sync.
		/// </summary>
		private List<string> _googleCalendarsChecked = new List<string>();
		/// <summary>
		/// Google default calendar
		/// </summary>
		private string _googleDefCalendar;
		/// <summary>
		/// Is this instance first time run (so, there is no Settings file yet)
		/// </summary>
		private bool _isNew = true;
		/// <summary>
		/// Is this user is allowed to use defined IDs during sync
		/// </summary>
		private bool _canUseDefinedId = true;
		/// <summary>
		/// Proxy to use for Google connection
		/// </summary>
		private ProxyGoogleSettings _proxy = new ProxyGoogleSettings();
		/// <summary>
		/// Should we load only entries from particular time
		/// </summary>
		private bool _dateLimitedFromYes = false;
		/// <summary>
		/// Load entries start from which days since today.
		/// </summary>
		private int _dateLimitedFrom = 30;
		/// <summary>
		/// Should we load entries till particular time
		/// </summary>
		private bool _dateLimitedToYes = false;
		/// <summary>
		/// Load entries to which days since today.
		/// </summary>
		private int _dateLimitedTo = 30;
		/// <summary>
		/// Whether to use ID file of user logged in or to use setting from config file
		/// </summary>
		private bool _useCurrentIdFile = true;
		/// <summary>
		/// Whether to use ssl or not
		/// </summary>
		private bool _useSsl = true;
		/// <summary>
		/// Actions supported for given Google calendar, including moving aged entries.
		/// </summary>
		private string _actionMoveToCalendar = string.Empty;
		/// <summary>
		/// Indicates whether to check or not CheckUpdateLast date. Cheked always when run from MDI.
		/// </summary>
		private bool _checkUpdateStartup = true;
		/// <summary>
		/// Whether to check daily whether there is an update of AldeMex available After startup.
		/// </summary>
		private bool _checkUpdateDaily = true;
		/// <summary>
		/// On what date latest check for update attempt was made
		/// </summary>
		private DateTime _checkUpdateLast;
		/// <summary>
		/// Whether to sync SMS contacts from google groups "System groups/My contacts" to notes 
		/// </summary>
		private bool _useSms = false;
		/// <summary>
		/// Whether to store Google Calendar entries in Notes calendars by corresponding calendar categs
		/// </summary>
		private bool _storeGcalInCategs = true;
		/// <summary>
		/// Lotus Notes version major (8 or 81 or 85)
		/// </summary>
		private int _interopVersion = 0;
		/// <summary>
		/// Password is not set
		/// </summary>
		private bool _lotusPasswordIsEmpty = false;
		/// <summary>
		/// License key
		/// </summary>
		private string _licenseKey = string.Empty;
		/// <summary>
		/// Trial flag (not serialized)
		/// </summary>
		private bool _isTrialFile = false;
		/// <summary>
		/// License data (not serialized)
		/// </summary>
		private string _licenseData = string.Empty;
		/// <summary>
		/// Date time of the moment when trial started (defined by actual local time)
		/// </summary>
		private DateTime _trialStartedAt = DateTime.Now;
		/// <summary>
		/// Date time of the moment when trial started (defined by Lotus time)
		/// </summary>
		private DateTime? _trialStartedAtLN;
		/// <summary>
		/// Date time of the moment when trial started (defined by Lotus Notes, since daily limit implemented)
		/// </summary>
		private DateTime? _trialStartedAtLNContacts;
		/// <summary>
		/// Date time of the Domino server that corresponds to moment when Domino Periodic task has been
		/// executed last time
		/// </summary>
		private DateTime? _dominoServerDate;
		/// <summary>
		/// Date time of the Google server that corresponds to moment when Google "Periodic" task has been
		/// executed last time
		/// </summary>
		private DateTime? _googleServerDate;
		/// <summary>
		/// Run Sync
		/// </summary>
		private bool _trayIconDblClickRun = false;
		/// <summary>
		/// Whether several instances of sync engine are allowed to run for the same user
		/// </summary>
		private bool _allowSeveralInstances = false;
		/// <summary>
		/// Whether this is a portable version
		/// </summary>
		protected bool _isPortable = false;
		/// <summary>
		/// Whether not to show the balloon on network errors
		/// </summary>
		private bool _disableBalloonOnNetworkErrors = false;
		/// <summary>
		/// Should we show the balloon when Notes is temporary unavailable, or it is just down on network
		/// </summary>
		private bool _disableBalloonOnNotesUnavailable = false;
		/// <summary>
		/// Hidden subject language setting
		/// </summary>
		private string _langHiddenSubject;
		/// <summary>
		/// Proxy misconfiguration info
		/// </summary>
		private string _proxyMisconfig;
		/// <summary>
		/// Batch documents count
		/// </summary>
		private int _batchDocsCount = 30;
		/// <summary>
		/// Lotus fields to sync
		/// </summary>
		private bool _syncLnParticipants = true;
		private bool _syncLnSubject = true;
		private bool _syncLnBody = true;
		private bool _syncLnLocation = true;
		private bool _syncLnRooms = true;
		private bool _syncLnResources = true;
		/// <summary>
		/// Google fields to sync
		/// </summary>
		private bool _syncGoogleParticipants = true;
		private bool _syncGoogleSubject = true;
		private bool _syncGoogleWhere = true;
		private bool _syncGoogleBody = true;
		/// <summary>
		/// Google default privileges
		/// </summary>
		private bool _syncPrivGdefPrivate = false;
		private bool _syncPrivGdefSee = true;
		private bool _syncPrivGdefInvite = true;
		private bool _syncPrivGdefEdit = false;
		private bool _syncPrivGdefAlarm = true;
		/// <summary>
		/// Whether to exclude Lotus subscriptions
		/// </summary>
		private bool _lotusExcludeSubscriptions = false;
		/// <summary>
		/// Contacts settings
		/// </summary>
		private bool _contInitialized = false;
		private bool _contSetupInitialized = false;
		private bool _contEnabled = true;
		private bool _contCategsFlag = false;
		private bool _contCategsEnabledFlag = true;
		private bool _contCategsAll = true;
		private bool _contCategsSyncEmpty = false;
		private List<string> _contCategs = new List<string>();
		private List<string> _contCategsSelected = new List<string>();
		private bool _contCategsSyncNew = true;

		/// <summary>
		/// Locked index message box text
		/// </summary>
		[XmlIgnore]
		public string LockedIndexMsgbox;

		/// <summary>
		/// Session lotus password which is not stored in settings but used during the session
		/// </summary>
		[XmlIgnore]
		public string SessionLotusPassword {
			get {
				return _sessionLotusPassword;
			}
			set {
				_sessionLotusPassword = value;
			}
		}

		/// <summary>
		/// Session Google password which is not stored in settings but used during the session
		/// </summary>
		[XmlIgnore]
		public string SessionGooglePassword {
			get {
				return _sessionGooglePassword;
			}
			set {
				_sessionGooglePassword = value;
			}
		}


		/// <summary>
		/// Indicating whether this is a free trial version
		/// </summary>
		[XmlIgnore]
		public bool IsTrial {
			get {
				// An empty Notes user name clears the stored license key, so the instance counts
				// as a trial until both the user name and the key are set again.
				if (String.IsNullOrEmpty(_notesUserHierarchic))
					_licenseKey = null;
				return String.IsNullOrEmpty(_licenseKey);
			}
		}

		/// <summary>
		/// Notes user name read from notes.id from setup
		/// </summary>
		public string NotesUser {
			get { return _notesUserHierarchic; }
			set {
				// Changing the user clears the cached activation code, because that code is an MD5
				// hash of this name.
				_notesUserHierarchic = value;
				_activationCode = string.Empty;
			}
		}

		/// <summary>
		/// Notes user NamesCN name.
		/// </summary>
		[XmlIgnore]
		public string NotesUserCN {
			get {
				// This assumes the hierarchic form with a three-character prefix and at least one
				// "/". For "CN=Ann Lee/O=Org" it returns "Ann Lee". A name with no "/" makes the
				// length -4, and Substring then throws.
				return _notesUserHierarchic.Substring(3, _notesUserHierarchic.IndexOf('/') - 3);
			}
		}
		

		/// <summary>
		/// Notes user code
		/// </summary>
		private string _notesUserHierarchic = string.Empty;

		/// <summary>
		/// License key
		/// </summary>
		public string LicenseKey {
			get { return _licenseKey; }
			set { _licenseKey = value; }
		}

		/// <summary>
		/// Whether to check for update startup
		/// </summary>
		public bool CheckUpdateStartup {
			get { return _checkUpdateStartup; }
			set { _checkUpdateStartup = value; }
		}

		/// <summary>
		/// Whether to check for update every day
		/// </summary>
		public bool CheckUpdateDaily {
			get { return _checkUpdateDaily; }
			set { _checkUpdateDaily = value; }
		}

		/// <summary>
		/// On what date latest check for update attempt was made
		/// </summary>
		public DateTime CheckUpdateLast {
			get { return _checkUpdateLast; }
			set { _checkUpdateLast = value; }
		}

		/// <summary>
		/// Whether to sync SMS contacts from google groups "System groups/My contacts" to notes 
		/// </summary>
		public bool UseSms {
			get { return _useSms; }
			set { _useSms = value; }
		}

		/// <summary>
		/// Whether to load google calendar entries into different calendar categs
		/// </summary>
		public bool StoreGcalInCategs {
			get { return _storeGcalInCategs; }
			set { _storeGcalInCategs = value; }
		}

		/// <summary>
		/// Lotus Notes version major (8 or 85)
		/// </summary>
		public int InteropVersion {
			get { return _interopVersion; }
			set { _interopVersion = value; }
		}

		/// <summary>
		/// Lotus password is not defined in current settings
		/// </summary>
		public bool LotusPasswordIsEmpty {
			get { return _lotusPasswordIsEmpty; }
			set { _lotusPasswordIsEmpty = value; }
		}

		public string LangHiddenSubject {
			get { return _langHiddenSubject; }
			set { _langHiddenSubject = value; }
		}

		public string ProxyMisconfig {
			get { return _proxyMisconfig; }
			set { _proxyMisconfig = value; }
		}

		/// <summary>
		/// Encrypted password
		/// </summary>
		public byte[] LotusPasswdEncrypted {
			get { return _lotusPasswdEncrypted; }
			set { _lotusPasswdEncrypted = value; }
		}
		/// <summary>
		/// Encrypted password
		/// </summary>
		public byte[] GooglePasswdEncrypted {
			get { return _googlePasswdEncrypted; }
			set { _googlePasswdEncrypted = value; }
		}

		/// <summary>
		/// Path to notes.ini
		/// </summary>
		public string LotusIniFile {
			get { return _lotusIniFile; }
			set { _lotusIniFile = value; }
		}

		/// <summary>
		/// Whether local mail file is used
		/// </summary>
		public bool IsLocalDb {
			get { return _isLocalDb; }
			set { _isLocalDb = value; }
		}

		/// <summary>
		/// Lotus server
		/// </summary>
		public string LotusServer {
			get {
				// In local-database mode the server is reported as empty but the stored name is
				// kept, so switching back restores it.
				if (!_isLocalDb)
					return _lotusServer;
				return string.Empty;
			}
			set { _lotusServer = value; }
		}

		/// <summary>
		/// Lotus database
		/// </summary>
		public string LotusDatabase {
			get { return _lotusDatabase; }
			set { _lotusDatabase = value; }
		}

		/// <summary>
		/// Lotus ID file
		/// </summary>
		public string LotusIdFile {
			get { return _lotusIdFile; }
			set { _lotusIdFile = value; }
		}

		/// <summary>
		/// Unencrypted Lotus notes password
		/// </summary>
		[XmlIgnore]
		public string LotusPasswd {
			get {
				// A saved password takes precedence, and the session-only password is used only
				// when no saved one exists.
				if (!String.IsNullOrEmpty(_lotusPasswdNotEncrypted))
					return _lotusPasswdNotEncrypted;
				return _sessionLotusPassword;
			}
			set {
				// Setting a saved password discards the session copy, so the two never disagree.
				_lotusPasswdNotEncrypted = value;
				_sessionLotusPassword = string.Empty;
			}
		}

		/// <summary>
		/// Google user name
		/// </summary>
		public string GoogleUser {
			get { return _googleUser; }
			set { _googleUser = value; }
		}

		/// <summary>
		/// Unencrypted Google password
		/// </summary>
		[XmlIgnore]
		public string GooglePasswd {
			get {
				// A saved password takes precedence, and the session-only password is used only
				// when no saved one exists.
				if (!String.IsNullOrEmpty(_googlePasswdNotEncrypted))
					return _googlePasswdNotEncrypted;
				return _sessionGooglePassword;
			}
			set {
				// Setting a saved password discards the session copy, so the two never disagree.
				_googlePasswdNotEncrypted = value;
				_sessionGooglePassword = string.Empty;
			}
		}

		/// <summary>
		/// Whether autosync is enabled
		/// </summary>
		public bool AutoSync {
			get { return _autoSync; }
			set { _autoSync = value; }
		}

		/// <summary>
		/// Whether autostart engine is enabled
		/// </summary>
		public bool AutoStart {
			get { return _autoStart; }
			set { _autoStart = value; }
		}

		/// <summary>
		/// Interval
		/// </summary>
		public int AutoSyncInterval {
			get { return _autoSyncInterval; }
			set { _autoSyncInterval = value; }
		}

		/// <summary>
		/// Minimize on close
		/// </summary>
		public bool MinimizeOnClose {
			get { return _minimizeOnClose; }
			set { _minimizeOnClose = value; }
		}

		/// <summary>
		/// Minimize on start
		/// </summary>
		public bool MinimizeOnStart {
			get { return _minimizeOnStart; }
			set { _minimizeOnStart = value; }
		}


		/// <summary>
		/// Calendar enabled
		/// </summary>
		public bool CalendarEnabled {
			get { return _calendarEnabled; }
			set { _calendarEnabled = value; }
		}

		/// <summary>
		/// When true, then no new entries are added from Google to Lotus. If google entry does not exist
		/// entry is removed from Lotus.
		/// </summary>
		public bool OneWayRestore {
			get { return _oneWayRestore; }
			set { _oneWayRestore = value; }
		}

		/// <summary>
		/// List of calendars that are selected for sync.
		/// </summary>
		public List<string> GoogleCalendarsChecked {
			get { return _googleCalendarsChecked; }
			set { _googleCalendarsChecked = value; }
		}

		/// <summary>
		/// Default calendar
		/// </summary>
		public string GoogleDefCalendar {
			get { return _googleDefCalendar; }
			set { _googleDefCalendar = value; }
		}

		/// <summary>
		/// Proxy server
		/// </summary>
		public ProxyGoogleSettings Proxy {
			get { return _proxy; }
			set { _proxy = value; }
		}

		/// <summary>
		/// Whether we should load google entires from particular time
		/// </summary>
		public bool DateLimitedFromYes {
			get { return _dateLimitedFromYes; }
			set { _dateLimitedFromYes = value; }
		}

		/// <summary>
		/// Show entries from.
		/// </summary>
		public int DateLimitedFrom {
			get { return _dateLimitedFrom; }
			set { _dateLimitedFrom = value; }
		}
		/// <summary>
		/// Whether we should load google entires till particular time
		/// </summary>
		public bool DateLimitedToYes {
			get { return _dateLimitedToYes; }
			set { _dateLimitedToYes = value; }
		}

		/// <summary>
		/// Days to load entries to.
		/// </summary>
		public int DateLimitedTo {
			get { return _dateLimitedTo; }
			set { _dateLimitedTo = value; }
		}

		/// <summary>
		/// Whether to use ID file of user logged in
		/// </summary>
		public bool UseCurrentIdFile {
			get { return _useCurrentIdFile; }
			set { _useCurrentIdFile = value; }
		}

		/// <summary>
		/// Whether to use ssl or not
		/// </summary>
		public bool UseSsl {
			get { return _useSsl; }
			set { _useSsl = value; }
		}

		/// <summary>
		/// What is the action that should be taken on moving aged entries from selected calendars
		/// </summary>
		public string ActionMoveToCalendar {
			get { return _actionMoveToCalendar; }
			set { _actionMoveToCalendar = value; }
		}

		/// <summary>
		/// Is this instance first time run (so, there is no Settings file yet)
		/// </summary>
		public bool IsNew {
			get { return _isNew; }
			set { _isNew = value; }
		}

		/// <summary>
		/// Is this user allowed to use defined lotus ids
		/// </summary>
		public bool CanUseDefinedId {
			get { return _canUseDefinedId; }
			set { _canUseDefinedId = value; }
		}

		/// <summary>
		/// Date on which trial was started as declared on local machine where this settings stored
		/// </summary>
		public DateTime TrialStartedAt {
			get { return _trialStartedAt; }
			set { _trialStartedAt = value; }
		}
		/// <summary>
		/// Date on which trial was started as declared on Domino server (not serialized, used thru few queries)
		/// </summary>
		[XmlIgnore]
		public DateTime? TrialStartedAtLN {
			get { return _trialStartedAtLN; }
			set { _trialStartedAtLN = value; }
		}

		/// <summary>
		/// Date on which trial for contacts started on Domino server (not serialized, used thru limit calculation)
		/// </summary>
		[XmlIgnore]
		public DateTime? TrialStartedAtLNContacts {
			get { return _trialStartedAtLNContacts; }
			set { _trialStartedAtLNContacts = value; }
		}

		/// <summary>
		/// Date on the Domino server of its last execution (not serialized, used thru limit calculation)
		/// </summary>
		[XmlIgnore]
		public DateTime? DominoServerDate {
			get { return _dominoServerDate; }
			set { _dominoServerDate = value; }
		}

		/// <summary>
		/// Date on the Google server of its last execution (not serialized, used thru limit calculation)
		/// </summary>
		[XmlIgnore]
		public DateTime? GoogleServerDate {
			get { return _googleServerDate; }
			set { _googleServerDate = value; }
		}


		/// <summary>
		/// Whether in MDI on tray double click sync should be run or to open last opened dialog
		/// </summary>
		public bool TrayIconDblClickRun {
			get { return _trayIconDblClickRun; }
			set { _trayIconDblClickRun = value; }
		}

		/// <summary>
		/// Whether several instances of sync engine are allowed to run for the same user
		/// </summary>
		public bool AllowSeveralInstances {
			get {
				// Several instances are allowed only in portable mode. Otherwise the stored flag
				// is reset to false on every read, so it is saved as false too.
				if (!IsPortable)
					_allowSeveralInstances = false;
				return _allowSeveralInstances;
			}
			set { _allowSeveralInstances = value; }
		}

		/// <summary>
		/// Indicates whether this is a portable version
		/// </summary>
		[XmlIgnore]
		public bool IsPortable {
			get { return _isPortable; }
		}

		/// <summary>
		/// Whether don't show trays on network errors
		/// </summary>
		public bool DisableBalloonOnNetworkErrors {
			get { return _disableBalloonOnNetworkErrors; }
			set { _disableBalloonOnNetworkErrors = value; }
		}

		public bool DisableBalloonOnNotesUnavailable {
			get { return _disableBalloonOnNotesUnavailable; }
			set { _disableBalloonOnNotesUnavailable = value; }
		}

		public bool SyncLnParticipants {
			get { return _syncLnParticipants; }
			set { _syncLnParticipants = value; }
		}

		public bool SyncLnSubject {
			get { return _syncLnSubject; }
			set { _syncLnSubject = value; }
		}

		public bool SyncLnBody {
			get { return _syncLnBody; }
			set { _syncLnBody = value; }
		}

		public bool SyncLnLocation {
			get { return _syncLnLocation; }
			set { _syncLnLocation = value; }
		}

		public bool SyncLnRooms {
			get { return _syncLnRooms; }
			set { _syncLnRooms = value; }
		}

		public bool SyncLnResources {
			get { return _syncLnResources; }
			set { _syncLnResources = value; }
		}

		public bool SyncGoogleParticipants {
			get { return _syncGoogleParticipants; }
			set { _syncGoogleParticipants = value; }
		}

		public bool SyncGoogleSubject {
			get { return _syncGoogleSubject; }
			set { _syncGoogleSubject = value; }
		}

		public bool SyncGoogleWhere {
			get { return _syncGoogleWhere; }
			set { _syncGoogleWhere = value; }
		}

		public bool SyncGoogleBody {
			get { return _syncGoogleBody; }
			set { _syncGoogleBody = value; }
		}

		public bool SyncPrivGdefPrivate {
			get { return _syncPrivGdefPrivate; }
			set { _syncPrivGdefPrivate = value; }
		}

		public bool SyncPrivGdefSee {
			get { return _syncPrivGdefSee; }
			set { _syncPrivGdefSee = value; }
		}

		public bool SyncPrivGdefInvite {
			get { return _syncPrivGdefInvite; }
			set { _syncPrivGdefInvite = value; }
		}

		public bool SyncPrivGdefEdit {
			get { return _syncPrivGdefEdit; }
			set { _syncPrivGdefEdit = value; }
		}

		public bool SyncPrivGdefAlarm {
			get { return _syncPrivGdefAlarm; }
			set { _syncPrivGdefAlarm = value; }
		}

		public bool LotusExcludeSubscriptions {
			get { return _lotusExcludeSubscriptions; }
			set { _lotusExcludeSubscriptions = value; }
		}

		public bool ContInitialized {
			get { return _contInitialized; }
			set { _contInitialized = value; }
		}

		public bool ContSetupInitialized {
			get { return _contSetupInitialized; }
			set { _contSetupInitialized = value; }
		}

		public bool ContEnabled {
			get { return _contEnabled; }
			set { _contEnabled = value; }
		}

		public bool ContCategsAll {
			get { return _contCategsAll; }
			set { _contCategsAll = value; }
		}

		public bool ContCategsSyncEmpty {
			get { return _contCategsSyncEmpty; }
			set { _contCategsSyncEmpty = value; }
		}

		public List<string> ContCategs {
			get { return _contCategs; }
			set { _contCategs = value; }
		}

		public List<string> ContCategsSelected {
			get { return _contCategsSelected; }
			set { _contCategsSelected = value; }
		}

		public bool ContCategsSyncNew {
			get { return _contCategsSyncNew; }
			set { _contCategsSyncNew = value; }
		}

		public int BatchDocsCount {
			get { return _batchDocsCount; }
			set { _batchDocsCount = value; }
		}

		#endregion Public properties

		#region C'tors

		/// <summary>
		/// To support serialization
		/// </summary>
		protected Settings() {
		}

		/// <summary>
		/// Copies settings passed. Used to make a copy when systems puts up settings dialog window.
		/// </summary>
		/// <param name="prevSettings"></param>
		public Settings(Settings prevSettings) {
			// This is a shallow copy, so the calendar and category lists and the proxy object are
			// shared with the source. Changing their contents through the copy also changes the
			// original settings.
			_settingsFilepath = prevSettings._settingsFilepath;
			_lotusIniFile = prevSettings._lotusIniFile;
			_lotusServer = prevSettings._lotusServer;
			_isLocalDb = prevSettings._isLocalDb;
			// Passwords are copied both decrypted and encrypted, so the copy can be saved without
			// a reload.
			_lotusPasswdNotEncrypted = prevSettings._lotusPasswdNotEncrypted;
			_lotusIdFile = prevSettings._lotusIdFile;
			_lotusDatabase = prevSettings._lotusDatabase;
			_lotusPasswdEncrypted = prevSettings._lotusPasswdEncrypted;
			_googleUser = prevSettings._googleUser;
			_googlePasswdNotEncrypted = prevSettings._googlePasswdNotEncrypted;
			_googlePasswdEncrypted = prevSettings._googlePasswdEncrypted;
			_trayIconDblClickRun = prevSettings._trayIconDblClickRun;
			_autoSync = prevSettings._autoSync;
			_autoSyncInterval = prevSettings._autoSyncInterval;
			_autoStart = prevSettings._autoStart;
			_minimizeOnClose = prevSettings._minimizeOnClose;
			_minimizeOnStart = prevSettings._minimizeOnStart;
			_calendarEnabled = prevSettings._calendarEnabled;
			_oneWayRestore = prevSettings._oneWayRestore;
			_calendarsChecked = prevSettings._calendarsChecked;
			_googleCalendarsChecked = prevSettings._googleCalendarsChecked;
			_googleDefCalendar = prevSettings._googleDefCalendar;
			_proxy = prevSettings._proxy;
			_dateLimitedFromYes = prevSettings._dateLimitedFromYes;
			_dateLimitedFrom = prevSettings._dateLimitedFrom;
			_dateLimitedToYes = prevSettings._dateLimitedToYes;
			_dateLimitedTo = prevSettings._dateLimitedTo;
			_useCurrentIdFile = prevSettings._useCurrentIdFile;
			_useSsl = prevSettings._useSsl;
			_actionMoveToCalendar = prevSettings._actionMoveToCalendar;
			_isNew = prevSettings._isNew;
			_checkUpdateStartup = prevSettings._checkUpdateStartup;
			_checkUpdateDaily = prevSettings._checkUpdateDaily;
			_checkUpdateLast = prevSettings._checkUpdateLast;
			_canUseDefinedId = prevSettings._canUseDefinedId;
			_useSms = prevSettings._useSms;
			_storeGcalInCategs = prevSettings._storeGcalInCategs;
			_interopVersion = prevSettings._interopVersion;
			_lotusPasswordIsEmpty = prevSettings._lotusPasswordIsEmpty;
			_notesUserHierarchic = prevSettings._notesUserHierarchic;
			_licenseKey = prevSettings._licenseKey;
			_isTrialFile = prevSettings._isTrialFile;
			_licenseData = prevSettings._licenseData;
			_trialStartedAt = prevSettings._trialStartedAt;
			_trialStartedAtLNContacts = prevSettings._trialStartedAtLNContacts;
			_trialStartedAtLN = prevSettings._trialStartedAtLN;
			_disableBalloonOnNetworkErrors = prevSettings._disableBalloonOnNetworkErrors;
			_disableBalloonOnNotesUnavailable = prevSettings._disableBalloonOnNotesUnavailable;
			_allowSeveralInstances = prevSettings._allowSeveralInstances;
			_isPortable = prevSettings._isPortable;
			_syncLnParticipants = prevSettings._syncLnParticipants;
			_syncLnSubject = prevSettings._syncLnSubject;
			_syncLnBody = prevSettings._syncLnBody;
			_syncLnLocation = prevSettings._syncLnLocation;
			_syncLnRooms = prevSettings._syncLnRooms;
			_syncLnResources = prevSettings._syncLnResources;
			_syncGoogleParticipants = prevSettings._syncGoogleParticipants;
			_syncGoogleSubject = prevSettings._syncGoogleSubject;
			_syncGoogleWhere = prevSettings._syncGoogleWhere;
			_syncGoogleBody = prevSettings._syncGoogleBody;
			_syncPrivGdefPrivate = prevSettings._syncPrivGdefPrivate;
			_syncPrivGdefSee = prevSettings._syncPrivGdefSee;
			_syncPrivGdefInvite = prevSettings._syncPrivGdefInvite;
			_syncPrivGdefEdit = prevSettings._syncPrivGdefEdit;
			_syncPrivGdefAlarm = prevSettings._syncPrivGdefAlarm;
			_sessionGooglePassword = prevSettings._sessionGooglePassword;
			// Session passwords are copied so that a settings dialog working on the copy keeps the
			// current login.
			_sessionLotusPassword = prevSettings._sessionLotusPassword;
			_batchDocsCount = prevSettings._batchDocsCount;
			_langHiddenSubject = prevSettings._langHiddenSubject;
			_proxyMisconfig = prevSettings._proxyMisconfig;
			LockedIndexMsgbox = prevSettings.LockedIndexMsgbox;
			_lotusExcludeSubscriptions = prevSettings._lotusExcludeSubscriptions;
			_contInitialized = prevSettings._contInitialized;
			_contSetupInitialized = prevSettings._contSetupInitialized;
			_contEnabled = prevSettings._contEnabled;
			_contCategsFlag = prevSettings._contCategsFlag;
			_contCategsEnabledFlag = prevSettings._contCategsEnabledFlag;
			_contCategsAll = prevSettings._contCategsAll;
			_contCategsSyncEmpty = prevSettings._contCategsSyncEmpty;
			_contCategs = prevSettings._contCategs;
			_contCategsSelected = prevSettings._contCategsSelected;
			_contCategsSyncNew = prevSettings._contCategsSyncNew;
		}

		/// <summary>
		/// Setting.LOAD and DEFAULT ctor: loads them from XML file on disk.
		/// </summary>
		public Settings(bool createIfNeeded) {
			// The file lives next to the executable only when a Settings.xml already sits there,
			// so comparing its folder with the executable's folder is what marks a portable
			// install.
			_settingsFilepath = GetFilePath();
			string dirPath = Path.GetDirectoryName(_settingsFilepath);
			if (dirPath == Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))
				_isPortable = true;
			if (!Directory.Exists(dirPath)) {
				if (createIfNeeded) {
					try {
						Directory.CreateDirectory(dirPath);
					} catch (Exception e) {
						// A failure to create the folder goes to the caller unchanged, because
						// settings cannot be saved without the folder.
						throw;
					}
				} else {
					// Without createIfNeeded a missing folder is an error rather than an empty
					// default configuration.
					throw new Exception(string.Format("Directory {0} was not found", dirPath));
				}
			}
			// In portable mode every log4net file appender is pointed at the executable's folder,
			// and ActivateOptions is needed before the new File value takes effect.
			if (_isPortable) {
				foreach (IAppender appender in _log.Logger.Repository.GetAppenders()) {
					FileAppender fileAppender = appender as FileAppender;
					if (fileAppender != null) {
						var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
						// An appender whose current file name contains "service" gets
						// SettingsServices.log and every other appender gets Settings.log, so in
						// portable mode log output goes to files with these names in the settings
						// folder, beside Settings.xml.
						dir = Path.Combine(dir, fileAppender.File.Contains("service") ? "SettingsServices.log" : "Settings.log");
						fileAppender.File = dir;
						fileAppender.ActivateOptions();
					}
				}
			}
			_log.Info("Loading settings");
			// A missing file leaves the field defaults in place and marks the instance as new. A
			// file that cannot be opened or deserialized is logged and swallowed, which also
			// leaves the defaults, but _isNew keeps its initial value of true.
			if (File.Exists(_settingsFilepath)) {
				try {
					Stream stream = new FileStream(_settingsFilepath, FileMode.Open);
					try {
						// XmlSerializer builds a second Settings through the protected
						// parameterless constructor, so the file path logic above does not run for
						// it, and only public read/write properties without XmlIgnore are read
						// back.
						XmlSerializer serializer = new XmlSerializer(typeof (Settings));
						// Kick off actual serialization from file
						Settings settings = (Settings) serializer.Deserialize(stream);
						// Deserealization is complete now re-init our settings
						_lotusIniFile = settings._lotusIniFile;
						_lotusServer = settings._lotusServer;
						_isLocalDb = settings._isLocalDb;
						// The encrypted bytes are decrypted into the plain field. The encrypted
						// field of this instance is not copied, and Save regenerates it from the
						// plain value.
						if (settings._lotusPasswdEncrypted != null) {
							_lotusPasswdNotEncrypted = CipherKeys.Decrypt(settings._lotusPasswdEncrypted);
						}
						_lotusIdFile = settings._lotusIdFile;
						_lotusDatabase = settings._lotusDatabase;
						_googleUser = settings._googleUser;
						if (settings._googlePasswdEncrypted != null) {
							_googlePasswdNotEncrypted = CipherKeys.Decrypt(settings._googlePasswdEncrypted);
						}
						_autoSync = settings._autoSync;
						_autoSyncInterval = settings._autoSyncInterval;
						_autoStart = settings._autoStart;
						_minimizeOnClose = settings._minimizeOnClose;
						_minimizeOnStart = settings._minimizeOnStart;
						_calendarEnabled = settings._calendarEnabled;
						_oneWayRestore = settings._oneWayRestore;
						// The deserialized list has no public property, so this assignment carries
						// over only what the constructor gave it, which is an empty list.
						_calendarsChecked = settings._calendarsChecked;
						_googleCalendarsChecked = settings._googleCalendarsChecked;
						_googleDefCalendar = settings._googleDefCalendar;
						_proxy = settings._proxy;
						_dateLimitedFromYes = settings._dateLimitedFromYes;
						_dateLimitedFrom = settings._dateLimitedFrom;
						_dateLimitedToYes = settings._dateLimitedToYes;
						_dateLimitedTo = settings._dateLimitedTo;
						_useCurrentIdFile = settings._useCurrentIdFile;
						_useSsl = settings._useSsl;
						_actionMoveToCalendar = settings._actionMoveToCalendar;
						_useSms = settings._useSms;
						_storeGcalInCategs = settings._storeGcalInCategs;
						_interopVersion = settings._interopVersion;
						_checkUpdateStartup = settings._checkUpdateStartup;
						_checkUpdateDaily = settings._checkUpdateDaily;
						_checkUpdateLast = settings._checkUpdateLast;
						_notesUserHierarchic = settings._notesUserHierarchic;
						// _licenseData, _contCategsFlag and _contCategsEnabledFlag have no public
						// property, so the serializer never writes or reads them. After a load
						// they hold the values from the deserialized instance's initializers, not
						// values from the file.
						_licenseData = settings._licenseData;
						_isNew = settings._isNew;
						_canUseDefinedId = settings._canUseDefinedId;
						_syncLnParticipants = settings._syncLnParticipants;
						_syncLnSubject = settings._syncLnSubject;
						_syncLnBody = settings._syncLnBody;
						_syncLnLocation = settings._syncLnLocation;
						_syncLnRooms = settings._syncLnRooms;
						_syncLnResources = settings._syncLnResources;
						_syncGoogleParticipants = settings._syncGoogleParticipants;
						_syncGoogleSubject = settings._syncGoogleSubject;
						_syncGoogleWhere = settings._syncGoogleWhere;
						_syncGoogleBody = settings._syncGoogleBody;
						_syncPrivGdefPrivate = settings._syncPrivGdefPrivate;
						_syncPrivGdefSee = settings._syncPrivGdefSee;
						_syncPrivGdefInvite = settings._syncPrivGdefInvite;
						_syncPrivGdefEdit = settings._syncPrivGdefEdit;
						_syncPrivGdefAlarm = settings._syncPrivGdefAlarm;
						_trayIconDblClickRun = settings._trayIconDblClickRun;
						_batchDocsCount = settings._batchDocsCount;
						// NotesUser's setter clears _activationCode during deserialization, and
						// assigning _notesUserHierarchic directly above bypasses that setter. A
						// cached code on this instance would therefore survive a load.
						_lotusPasswordIsEmpty = settings._lotusPasswordIsEmpty;
						_licenseKey = settings._licenseKey;
						_trialStartedAt = settings._trialStartedAt;
						_langHiddenSubject = settings._langHiddenSubject;
						// The raw stored flag is copied. The AllowSeveralInstances getter forces
						// it back to false whenever the install is not portable.
						_allowSeveralInstances = settings._allowSeveralInstances;
						_proxyMisconfig = settings._proxyMisconfig;
						_disableBalloonOnNetworkErrors = settings._disableBalloonOnNetworkErrors;
						_disableBalloonOnNotesUnavailable = settings._disableBalloonOnNotesUnavailable;
						_lotusExcludeSubscriptions = settings._lotusExcludeSubscriptions;
						_contInitialized = settings._contInitialized;
						_contSetupInitialized = settings._contSetupInitialized;
						_contEnabled = settings._contEnabled;
						_contCategsFlag = settings._contCategsFlag;
						_contCategsEnabledFlag = settings._contCategsEnabledFlag;
						_contCategsAll = settings._contCategsAll;
						_contCategsSyncEmpty = settings._contCategsSyncEmpty;
						_contCategs = settings._contCategs;
						_contCategsSelected = settings._contCategsSelected;
						_contCategsSyncNew = settings._contCategsSyncNew;
						_log.InfoFormat("Loaded settings from file :{0}", _settingsFilepath);
					} catch (Exception e) {
						_log.Warn("Failed deserializing settings", e);
					} finally {
						// Closing in finally releases the file handle even when deserialization
						// throws, so a later Save can recreate the file.
						stream.Close();
					}
				} catch (Exception e) {
					_log.Warn("Erroneous settings file", e);
				}
			} else {
				// These flags have no file to come from on a first run, so they are set explicitly
				// here.
				_useCurrentIdFile = true;
				_isNew = true;
			}
		}
		#endregion C'tors

		#region Public methods
		/// <summary>
		/// Returns file path of repository with application preferences. It is looked up under 
		/// %App. data%\NotesSync
		/// </summary>
		public static string GetFilePath() {
			// The executable's folder takes precedence, so dropping a Settings.xml next to the
			// program switches it to portable mode on the next start.
			string portablePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Settings.xml");
			if (File.Exists(portablePath))
				return portablePath;
			// This is the per-user roaming application data folder, for example
			// C:\Users\x\AppData\Roaming\NotesSync\Settings.xml.
			return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NotesSync"), "Settings.xml");
		}

		/// <summary>
		/// Write changed settings back to file on disk
		/// </summary>
		public void Save() {
			try {
				// Serialization goes to memory first, and only a complete result replaces the file,
				// so a serialization failure below leaves the file on disk as it was.
				MemoryStream stream = new MemoryStream();
				try {
					// Not new anymore
					_isNew = false;
					// Serialize password
					if (_lotusPasswdNotEncrypted == null)
						_lotusPasswdNotEncrypted = string.Empty;
					if (_googlePasswdNotEncrypted == null)
						_googlePasswdNotEncrypted = string.Empty;
					// The encrypted byte arrays are the only form of the passwords that is written
					// out, because the plain-text properties carry XmlIgnore.
					_lotusPasswdEncrypted = CipherKeys.Encrypt(_lotusPasswdNotEncrypted);
					_googlePasswdEncrypted = CipherKeys.Encrypt(_googlePasswdNotEncrypted);
					// Kickoff serializing
					XmlSerializer serializer =
						new XmlSerializer(typeof (Settings));
					// The cached _activationCode is not written to the file because its property
					// is marked XmlIgnore.
					serializer.Serialize(stream, this);
					File.WriteAllBytes(_settingsFilepath, stream.ToArray());
					_log.Info("Saved settings to file");
				} catch (UnauthorizedAccessException uae) {
					throw;
				} catch (Exception e) {
					_log.Warn("Failed serializing settings", e);
				} finally {
					stream.Close();
				}
			} catch (UnauthorizedAccessException uae) {
				throw;
			} catch (Exception e) {
				_log.Warn("Cannot save sync settings", e);
			}
		}
		#endregion Public methods

		/// <summary>
		/// Returns md5 of a username of notes.id that identifies a user to server in replication
		/// </summary>
		[XmlIgnore]
		public string ActivationCode {
			get {
				// The hash is computed once and cached. The NotesUser setter clears the cache so a
				// changed user name gets a fresh code.
				if (!String.IsNullOrEmpty(_activationCode))
					return _activationCode;
				if (string.IsNullOrEmpty(NotesUser))
					return string.Empty;
				MD5 md5 = MD5.Create();
				// The 16-byte MD5 of the UTF-8 user name becomes 32 lowercase hex characters, two
				// per byte because of "x2". For example, a byte of 10 becomes "0a".
				byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(NotesUser));
				_activationCode = string.Empty;
				for (int i = 0; i < hash.Length; i++)
					_activationCode += hash[i].ToString("x2");
				return _activationCode;
			}
		}


		/// <summary>
		/// activationCode
		/// </summary>
		private string _activationCode = string.Empty;

		#region Internal methods

		/// <summary>
		/// Whether category is selected for sync
		/// </summary>
		internal bool ShouldSyncCategory(string categ) {
			// "All categories" overrides every other rule, including the empty-category rule
			// below.
			if (ContCategsAll)
				return true;
			// A contact with no category is synced only if the empty-category option is on.
			if (String.IsNullOrEmpty(categ))
				return ContCategsSyncEmpty;
			// Matching ignores case. Both lists are lowercased on every call, so entries that
			// differ only in case are treated as the same category.
			List<string> contCategsLower = new List<string>();
			foreach (var ss in ContCategs) {
				contCategsLower.Add(ss.ToLower());
			}
			List<string> contCategsSelectedLower= new List<string>();
			foreach (var ss in ContCategsSelected) {
				contCategsSelectedLower.Add(ss.ToLower());
			}
			string categLower = categ.ToLower();
			// An explicitly selected category is always synced.
			if (contCategsSelectedLower.Contains(categLower))
				return true;
			// A category that is missing from the known list is treated as new, and it is synced
			// only when syncing new categories is enabled. A known category that is not selected
			// is skipped.
			if (!contCategsLower.Contains(categLower) && ContCategsSyncNew)
				return true;
			return false;
		}

		#endregion
	}
}
