/*
 * View models for one support-chat entry and its answer options. An item is a question with
 * Options and an Answer, an action that awaits approval with a State, a Working flag and an image
 * thumbnail, or a plain message. Computed flags such as CanChoose, CanAnswer and StateText have no
 * backing fields, so the setters they depend on raise them by name. SupportChatVm assigns the
 * commands from outside.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace TelvaLor.Ui.ViewModels
{
    /// <summary>
    /// Chosen and Passed are set by SupportChatItemVm.Answer, which keeps them consistent across
    /// all options.
    /// </summary>
    public class SupportChatOptionVm : ObservableObject
    {
        public int Index       { get; set; }
        public string Text     { get; set; }
        public ICommand ChooseCommand { get; set; }
        private bool _chosen;
        private bool _passed;
        public bool Chosen { get => _chosen; set => Set(ref _chosen, value); }
        public bool Passed { get => _passed; set => Set(ref _passed, value); }
    }
    public class SupportChatItemVm : ObservableObject
    {
        public int Seq         { get; set; }
        public bool FromSupport { get; set; }
        public bool FromPerson => !FromSupport;
        public bool IsAction   { get; set; }
        public bool IsQuestion { get; set; }
        public bool IsMessage  => !IsAction && !IsQuestion;
        public ObservableCollection<SupportChatOptionVm> Options { get; } =
            new ObservableCollection<SupportChatOptionVm>();

        /// <summary>
        /// -1 means unanswered. Any value of 0 or more is the Index of the chosen option.
        /// </summary>
        private int _answer = -1;
        public int Answer
        {
            get => _answer;
            set
            {
                if (!Set(ref _answer, value)) return;
                foreach (SupportChatOptionVm o in Options)
                {
                    // Example: options 0, 1 and 2 with Answer = 1 make option 1 Chosen and options
                    // 0 and 2 Passed. Setting Answer back to -1 clears both flags on every option.
                    o.Chosen = (o.Index == value);
                    o.Passed = value >= 0 && o.Index != value;
                }
                Raise("CanChoose");
                Raise("Answered");
                Raise("Sending");
            }
        }
        /// <summary>
        /// While the choice is being sent, Working splits the unanswered state: Sending is true and
        /// CanChoose is false, which hides the options.
        /// </summary>
        public bool CanChoose => IsQuestion && _answer < 0 && !Working;
        public bool Answered  => IsQuestion && _answer >= 0;
        public bool Sending   => IsQuestion && _answer < 0 && Working;
        public string Text     { get; set; }
        public bool Known      { get; set; }
        public bool Unsent     { get; set; }
        private string _state = "";
        public string State
        {
            get => _state;
            set
            {
                // A null value is stored as "", so the State == "" test in CanAnswer still treats
                // the action as unanswered.
                if (!Set(ref _state, value ?? "")) return;
                Raise("CanAnswer");
                Raise("CanApprove");
                Raise("StateText");
                Raise("HasStateText");
            }
        }
        private bool _working;
        public bool Working
        {
            get => _working;
            set
            {
                if (!Set(ref _working, value)) return;
                Raise("CanChoose");
                Raise("Sending");
                Raise("CanAnswer");
                Raise("CanApprove");
                Raise("StateText");
                Raise("HasStateText");
            }
        }
        /// <summary>
        /// An action can be approved or declined only while it has no State and no command is
        /// running. CanApprove also requires Known.
        /// </summary>
        public bool CanAnswer => IsAction && State == "" && !Working;
        public bool CanApprove => CanAnswer && Known;
        public string StateText
        {
            get
            {
                // The "approved" state shows the same in-progress text as Working.
                if (Working || State == "approved") return "מתבצע…";
                switch (State)
                {
                    case "declined": return "סירבת לבקשה.";
                    case "done":     return "בוצע.";
                    case "failed":   return "הפעולה נכשלה. התמיכה קיבלה את הפרטים.";
                    // Any unlisted state returns "", which hides the state line through
                    // HasStateText.
                    default:         return "";
                }
            }
        }
        public bool HasStateText => StateText != "";
        public ICommand ApproveCommand { get; set; }
        public ICommand DeclineCommand { get; set; }
        private string _imagePath = "";
        public string ImagePath
        {
            get => _imagePath;
            set
            {
                if (!Set(ref _imagePath, value ?? "")) return;
                // Each path change reloads the thumbnail at a decode width of 640. Thumb has a
                // private setter, so its change is raised here by hand. A failed load leaves Thumb
                // null and HasImage false.
                Thumb = LoadPicture(_imagePath, 640);
                Raise("Thumb");
                Raise("HasImage");
            }
        }
        public System.Windows.Media.ImageSource Thumb { get; private set; }
        public bool HasImage => Thumb != null;
        public ICommand EnlargeCommand { get; set; }

        /// <summary>
        /// Returns null for an empty path or on any failure, including a relative path, because the
        /// Uri must be absolute. OnLoad reads the whole file during EndInit, so the file is not
        /// kept open. IgnoreImageCache makes a later load of the same path read its current
        /// contents. DecodePixelWidth is set only when width is positive, and the height then
        /// scales to keep the aspect ratio.
        /// </summary>
        public static System.Windows.Media.ImageSource LoadPicture(string path, int width = 0)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                var full = new System.Windows.Media.Imaging.BitmapImage();
                full.BeginInit();
                full.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                full.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                if (width > 0) full.DecodePixelWidth = width;
                full.UriSource = new System.Uri(path, System.UriKind.Absolute);
                full.EndInit();
                // Freezing lets the bitmap be used from threads other than the one that loaded it.
                full.Freeze();
                return full;
            }
            catch { return null; }
        }
    }
}
