using UnityEngine;
using vim;

namespace licenses
{
    /// <summary>
    /// Binds the licence picker of a screen to a LicensesModel: the picker lists the user's licences
    /// and a pick becomes the model's current licence. Repaints are gathered and done in Tick.
    /// </summary>
    public class LicensesController : MonoBehaviour
    {
        [SerializeField] FilteredScrollPickLicense licensePicker;

        bool doesNeedRepaint;
        bool initialized;

        public LicensesModel Model { get; private set; }

        public void Initialize()
        {
            if (initialized)
            {
                return;
            }
            initialized = true;
            Model = new LicensesModel();
            Model.OnModelWasChanges += FireRepaintRequest;
            Model.OnRequestWasSend += FireRepaintRequest;
            UserInfo.OnChange += ResetModel;
            if (licensePicker != null)
            {
                licensePicker.Init();
                licensePicker.OnSelectedChanged += HandleLicenseSelected;
            }
            Model.Refresh();
        }

        void OnDestroy()
        {
            UserInfo.OnChange -= ResetModel;
        }

        void HandleLicenseSelected(PickLicenseModel picked)
        {
            Model.Select(picked != null ? picked.license : null);
        }

        /// <summary>Forgets the licences and asks the server for the current user's ones.</summary>
        public void ResetModel()
        {
            if (Model == null)
            {
                return;
            }
            Model.Reset();
            Model.FierRequestToUpdate();
        }

        public void ResetView()
        {
            if (licensePicker != null)
            {
                licensePicker.IsVisible = false;
            }
            FireRepaintRequest();
        }

        public void FireRepaintRequest()
        {
            doesNeedRepaint = true;
        }

        public void Tick()
        {
            if (!doesNeedRepaint || Model == null)
            {
                return;
            }
            doesNeedRepaint = false;
            if (licensePicker == null)
            {
                return;
            }
            licensePicker.Refresh(Model.Licenses);
            if (Model.CurrentLicense != null)
            {
                licensePicker.Select(Model.CurrentLicense, true);
            }
        }
    }
}
