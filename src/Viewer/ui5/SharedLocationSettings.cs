using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>
    /// The panel of the new-project screen that asks for the shared (network) folder a shared-location
    /// project is published to. The folder is typed or browsed; accepting checks that it is a network
    /// path (a mapped drive is turned into its \\server\share form), keeps it as the preference and
    /// raises OnSharedLocationPathAccepted. Errors are shown in the panel (Message).
    /// </summary>
    public partial class SharedLocationSettings : MonoBehaviour
    {
        /// <summary>The preference the shared folder is kept under (ProjectOpener writes it too).</summary>
        public const string PathPrefsKey = "NewProjectSharedLocationPathKey";

        [SerializeField] private GameObject container;
        [SerializeField] private InputField pathElement;
        [SerializeField] private Text messageElement;
        [SerializeField] private Button browseElement;
        [SerializeField] private Button acceptElement;
        [SerializeField] private Button cancelElement;

        private bool isVisible;
        private string message = string.Empty;
        private bool validating;

        public event Action OnSharedLocationPathAccepted;
        public event Action<bool> OnVisibleWasChanged;

        /// <summary>The shared folder last accepted (kept between sessions).</summary>
        public string SharedLocationPath
        {
            get { return PlayerPrefs.GetString(PathPrefsKey, string.Empty); }
            private set
            {
                PlayerPrefs.SetString(PathPrefsKey, value ?? string.Empty);
                PlayerPrefs.Save();
            }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set
            {
                if (isVisible == value)
                    return;
                isVisible = value;
                if (container != null)
                    container.SetActive(value);
                if (value && pathElement != null)
                    pathElement.text = SharedLocationPath;
                if (OnVisibleWasChanged != null)
                    OnVisibleWasChanged(value);
            }
        }

        public string Message
        {
            get { return message; }
            set
            {
                message = value ?? string.Empty;
                if (messageElement != null)
                {
                    messageElement.text = message;
                    messageElement.gameObject.SetActive(message.Length > 0);
                }
            }
        }

        /// <summary>
        /// Answers (on the main thread) the network form of a folder: its UNC path for a folder on a
        /// mapped drive, the path itself otherwise; an empty path answers empty.
        /// </summary>
        public static void ValidateUNC(string path, Action<string> answer)
        {
            if (string.IsNullOrEmpty(path))
            {
                answer(string.Empty);
                return;
            }
            ralveto.Utils.RequestGetUNCPath(path, answer, true);
        }

        private void Awake()
        {
            if (container != null)
                container.SetActive(isVisible);
            if (browseElement != null)
                browseElement.onClick.AddListener(Browse);
            if (acceptElement != null)
                acceptElement.onClick.AddListener(Accept);
            if (cancelElement != null)
                cancelElement.onClick.AddListener(() => IsVisible = false);
        }

        private void Browse()
        {
            NativeDialogs.ShowSelectFolderDialog(pathElement != null ? pathElement.text : string.Empty, (approved, path) =>
            {
                if (approved && pathElement != null)
                    pathElement.text = path;
            });
        }

        /// <summary>Checks the typed folder; a network folder is kept and accepted, any other is refused with a message.</summary>
        public void Accept()
        {
            if (validating)
                return;
            string path = pathElement != null ? pathElement.text.Trim() : SharedLocationPath;
            validating = true;
            ValidateUNC(path, unc =>
            {
                validating = false;
                if (string.IsNullOrEmpty(unc) || !unc.StartsWith(@"\\"))
                {
                    Message = string.Format(aux.UserText.DirectoryIsNotANetworkPath, path);
                    return;
                }
                Message = string.Empty;
                SharedLocationPath = unc;
                IsVisible = false;
                if (OnSharedLocationPathAccepted != null)
                    OnSharedLocationPathAccepted();
            });
        }
    }
}
