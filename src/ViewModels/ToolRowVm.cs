using System.Collections.Generic;
using System.Windows.Media;
using TelvaLor.Ui.Models;

namespace TelvaLor.Ui.ViewModels
{
    /// <summary>
    /// One row on the Tools page. Carries everything the row layout binds to.
    /// </summary>
    public class ToolRowVm : ObservableObject
    {
        private string _statusText = "";
        private Tone _statusTone;
        private bool _isExpanded;

        public string Id { get; }
        public string Name { get; }
        public string Subtitle { get; }
        public string RequirementTag { get; set; } = "";
        public string RequirementNote { get; set; } = "";

        public ToolRowVm(string id, string name, string subtitle, string iconData)
        {
            Id = id;
            Name = name;
            Subtitle = subtitle;
            IconData = iconData;
            Features = new List<ToolFeatureVm>();
            // The toggle only flips IsExpanded; the chevron follows through the IsExpanded setter.
            ToggleCommand = new RelayCommand(_ => { IsExpanded = !IsExpanded; }, null);
        }

        /// <summary>Status label, e.g. "לא מותקן".</summary>
        public string StatusText
        {
            get => _statusText;
            // HasStatus is computed from the field, so it only refreshes because this setter
            // raises it when the value actually changes.
            set { if (Set(ref _statusText, value)) Raise(nameof(HasStatus)); }
        }
        public bool HasStatus => !string.IsNullOrWhiteSpace(_statusText);
        public Tone StatusTone
        {
            get => _statusTone;
            // StatusBrush and StatusBg both derive from the tone, so a tone change must raise both
            // or the row keeps its old colours.
            set { if (Set(ref _statusTone, value)) { Raise(nameof(StatusBrush)); Raise(nameof(StatusBg)); } }
        }
        public Brush StatusBrush => Palette.Of(_statusTone);
        public Brush StatusBg
        {
            get
            {
                // Any tone without its own case, including the default, falls back to the plain
                // card background.
                switch (_statusTone)
                {
                    case Tone.Teal: return Palette.AccentSoft;
                    case Tone.Amber: return Palette.AmberBg;
                    case Tone.Red: return Palette.CritBg;
                    default: return Palette.Card;
                }
            }
        }

        public List<ToolFeatureVm> Features { get; set; }
        /// <summary>
        /// Null and an empty list both count as having no features.
        /// </summary>
        public bool HasFeatures => Features != null && Features.Count > 0;
        public bool HasRequirementTag => !string.IsNullOrWhiteSpace(RequirementTag);
        public bool HasRequirementNote => !string.IsNullOrWhiteSpace(RequirementNote);
        public Brush IconStroke { get; set; } = Palette.Teal;
        public double IconStrokeThickness { get; set; } = 1.7;
        public Brush IconFill { get; set; } = System.Windows.Media.Brushes.Transparent;
        public string IconData { get; }

        public bool IsExpanded
        {
            get => _isExpanded;
            // ChevronGlyph is derived from the field, so it is raised here whenever the expanded
            // state flips.
            set { if (Set(ref _isExpanded, value)) Raise(nameof(ChevronGlyph)); }
        }
        public RelayCommand ToggleCommand { get; }
        public string ChevronGlyph => _isExpanded ? "▴" : "▾";

        private string _actionText = "";
        /// <summary>Bottom action label.</summary>
        public string ActionText
        {
            get => _actionText;
            set => Set(ref _actionText, value);
        }
        private bool _actionVisible;
        /// <summary>
        /// Whether the bottom action pill renders at all. Set the label and the visible flag
        /// together so the row never renders an empty clickable pill.
        /// </summary>
        public bool ActionVisible
        {
            get => _actionVisible;
            set => Set(ref _actionVisible, value);
        }
        private RelayCommand _actionCommand;
        public RelayCommand ActionCommand
        {
            get => _actionCommand;
            set => Set(ref _actionCommand, value);
        }
        private string _offText = "כבה הגנה";
        public string OffText
        {
            get => _offText;
            set => Set(ref _offText, value);
        }
        private bool _offVisible;
        /// <summary>Whether the "כבה הגנה" pill renders. Same coupling
        /// shape as <see cref="ActionVisible"/> — set the label and the flag together.</summary>
        public bool OffVisible
        {
            get => _offVisible;
            set => Set(ref _offVisible, value);
        }
        private RelayCommand _offCommand;
        public RelayCommand OffCommand
        {
            get => _offCommand;
            set => Set(ref _offCommand, value);
        }
        /// <summary>Disable/state explanation shown in the row.</summary>
        private string _note = "";
        public string Note
        {
            get => _note;
            // NoteVisible is computed from the note, so it is raised only when the note text
            // actually changes; whitespace-only text stays hidden.
            set { if (Set(ref _note, value)) Raise(nameof(NoteVisible)); }
        }
        public bool NoteVisible => !string.IsNullOrWhiteSpace(_note);

        // -- Per-tool access request --

        /// <summary>
        /// This tool's key in the tool-access map. Empty = no mapping exists for this tool.
        /// </summary>
        public string AccessKey { get; set; } = "";

        /// <summary>Whether the request pill is shown.</summary>
        private bool _requestVisible;
        public bool RequestVisible
        {
            get => _requestVisible;
            set => Set(ref _requestVisible, value);
        }

        /// <summary>
        /// Whether this row's confirm form (explanation box + send/cancel) is open.
        /// </summary>
        private bool _requestOpen;
        public bool RequestOpen
        {
            get => _requestOpen;
            set => Set(ref _requestOpen, value);
        }

        /// <summary>Explanation box text, bound TwoWay in the confirm form.</summary>
        private string _requestExplanation = "";
        public string RequestExplanation
        {
            get => _requestExplanation;
            // Null from a TwoWay binding is stored as an empty string, so readers never need a
            // null check.
            set => Set(ref _requestExplanation, value ?? "");
        }

        /// <summary>The request pill's label.</summary>
        public string RequestText => "שליחת בקשה";

        /// <summary>Opens this row's confirm form.</summary>
        public RelayCommand RequestCommand { get; set; }

        /// <summary>Sends the request with the explanation text.</summary>
        public RelayCommand SendRequestCommand { get; set; }

        /// <summary>Closes the confirm form without sending.</summary>
        public RelayCommand CancelRequestCommand { get; set; }

        /// <summary>Line shown once the request was sent.</summary>
        public string RequestSentText { get; set; } = "";

        /// <summary>Opens this tool's info/setup page.</summary>
        public RelayCommand OpenPageCommand { get; set; }

        /// <summary>
        /// This row's app id in the host app manager. Empty = no mapping, so an app
        /// status never applies to this row.
        /// </summary>
        public string AppId { get; set; } = "";

        /// <summary>Body of this tool's info/setup page.</summary>
        public string AboutText { get; set; } = "";

        /// <summary>Filtering toggle label for this row.</summary>
        public string FilterText { get; set; } = "";

        // -- App presence, from the host app manager. Until a status arrives,
        // no Install/Open/Update control shows.
        private bool _appKnown;
        private bool _installed;
        private bool _canInstall;
        private bool _canOpen;
        private string _version = "";
        private string _latest = "";
        private bool _updateAvailable;
        private string _installNote = "";
        // While an install runs, none of the Install/Open/Update controls show.
        private bool _installBusy;
        private double _installPercent;
        private string _installMessage = "";

        public RelayCommand InstallCommand { get; set; }
        public RelayCommand OpenAppCommand { get; set; }
        public RelayCommand UpdateCommand { get; set; }

        /// <summary>Fold in the host's app status for this row's app. Raises only once,
        /// after every field is set, so the UI never observes a half-applied status.</summary>
        public void ApplyApp(bool installed, string version, string latest, bool updateAvailable, bool canInstall, string installNote, bool canOpen)
        {
            // Fields are written directly, bypassing Set, so no change notification fires
            // mid-update; RaiseApp then announces everything at once.
            _appKnown = true;
            _installed = installed;
            // Null strings from the host are stored as empty, which keeps the Length checks below
            // from throwing.
            _version = version ?? "";
            _latest = latest ?? "";
            _updateAvailable = updateAvailable;
            _canInstall = canInstall;
            _installNote = installNote ?? "";
            _canOpen = canOpen;
            RaiseApp();
        }

        public bool InstallBusy
        {
            get => _installBusy;
            // Busy state gates every app control, so toggling it must re-raise the whole
            // app-derived set.
            set { if (Set(ref _installBusy, value)) RaiseApp(); }
        }
        public double InstallPercent
        {
            get => _installPercent;
            set => Set(ref _installPercent, value);
        }
        public string InstallMessage
        {
            get => _installMessage;
            // Null becomes empty, so InstallMessageVisible can safely test Length.
            set { if (Set(ref _installMessage, value ?? "")) Raise(nameof(InstallMessageVisible)); }
        }
        public bool InstallMessageVisible => _installMessage.Length > 0;

        public bool AppInstalled => _installed;
        /// <summary>
        /// Install and Update are mutually exclusive with each other through the installed flag,
        /// and both hide while busy.
        /// </summary>
        public bool InstallVisible => _appKnown && !_installed && _canInstall && !_installBusy;
        public bool OpenVisible => _appKnown && _installed && _canOpen && !_installBusy;
        /// <summary>
        /// An update also needs _canInstall, so a host that cannot install never offers an update
        /// even when one is available.
        /// </summary>
        public bool UpdateVisible => _appKnown && _installed && _updateAvailable && _canInstall && !_installBusy;
        /// <summary>
        /// The note appears only where Install is hidden because installing is not possible, and
        /// only when there is text to show.
        /// </summary>
        public bool InstallNoteVisible => _appKnown && !_installed && !_canInstall && _installNote.Length > 0;
        public string InstallNote => _installNote;

        /// <summary>Installed version (plus the available update, if any), else the "לא מותקן" state.</summary>
        public string VersionText
        {
            get
            {
                // Not being installed wins over any version data, so a stale version is never
                // shown for a missing app.
                if (!_installed) return "לא מותקן";
                if (_version.Length == 0) return "מותקן";
                // The newer version is appended only when an update is flagged and its number is
                // known, e.g. "גרסה 1.2 · זמינה 1.3".
                if (_updateAvailable && _latest.Length > 0) return "גרסה " + _version + " · זמינה " + _latest;
                return "גרסה " + _version;
            }
        }

        /// <summary>
        /// Every property derived from the app fields must be listed here, or it will not refresh
        /// after ApplyApp or a busy change.
        /// </summary>
        private void RaiseApp()
        {
            string[] names = { nameof(AppInstalled), nameof(InstallVisible), nameof(OpenVisible),
                               nameof(UpdateVisible), nameof(InstallNoteVisible), nameof(InstallNote), nameof(VersionText) };
            foreach (string n in names) Raise(n);
        }
    }
}
