using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using aux;

//json
using System.Linq;
using amazon.lib;
using vim;
using System;


namespace licenses
{
	/// <summary>
	/// Tracks whether the current user holds an unfrozen licence with at least collaborate role,
	/// and re-checks on ticket change, on connection, and at start when a user is already signed
	/// in.
	/// </summary>
	public sealed class LicensesHelper : MonoBehaviour
	{
		[System.Flags]
		public enum LicenseStateEnum
		{
			Uninitialized = 0,

			IsVerifying = 1,

			Invalid = 1 << 1,

			Valid = 1 << 2,
		}

		public Result LastRequestResult
		{
			get;
			private set;
		}


		private LicenseStateEnum _licenseState;

		public LicenseStateEnum LicenseState
		{
			get
			{
				return _licenseState;
			}
			set
			{
				if (_licenseState == value)
				{
					return;
				}

				// IsVerifying is masked out on both sides so that starting or ending a check never
				// counts as a change by itself; only a Valid/Invalid/Uninitialized transition is
				// logged and raised.
				var old = _licenseState & ~LicenseStateEnum.IsVerifying;
				_licenseState = value;
				var now = _licenseState & ~LicenseStateEnum.IsVerifying;

				if (old == now)
				{
					return;
				}

				var fullNameEmail = UserInfo.CurrentUser != null ? string.Format("{0} (email: {1})", UserInfo.CurrentUser.FullName, UserInfo.CurrentUser.EMail) : "null";
				Debug.LogFormat("_______________ license was changed: {0} => {1}\nfor user: {2}", old, _licenseState, fullNameEmail);

				if (OnLicenseStateWasChanged != null)
				{
					// Listeners get the old and new states without IsVerifying, so they never see
					// it.
					OnLicenseStateWasChanged.Invoke(old, now);
				}
			}
		}

		public event System.Action<LicenseStateEnum /* old */, LicenseStateEnum /* now */> OnLicenseStateWasChanged;

		public bool DoesUserHaveAValidLicense
		{
			get
			{
				return LicenseState.Has(LicenseStateEnum.Valid);
			}
		}

		private Coroutine requestRoutine;

		private void Start()
		{
			LastRequestResult = Result.INVALID_VIEW_VALIDATION_ERROR;

			RevisionControl.Instance.TicketChanged += (ticket) =>
			{
				// We wait a frame to let others act to the ticket change, so they update their infos first
				// After, you cannot control the order you are in, since it's not guarantied byt unity, so we need to make things independants
				RequestLicensesWithDelay(0);
			};

			Web.OnConnectionEstablished += () =>
			{
				// delay to enqueue right after all of auth requests (from ticket auth and authenticator)
				RequestLicensesWithDelay(0.5f);
			};

			// Only checks at start if neither event has already set a state.
			if (UserInfo.CurrentUser != null && LicenseState == LicenseStateEnum.Uninitialized)
            {
				RequestLicensesWithDelay(0.5f);
			}
		}

		public void Initialize()
		{
		}


		private void RequestLicenses()
		{
			if (UserInfo.CurrentUser == null)
			{
				LicenseState = LicenseStateEnum.Uninitialized;
				return;
			}

			// keep track of user to set valid/invalid license state
			var requestWasSentForUser = UserInfo.CurrentUser;
			System.Action<Result> onRequestCompleted = (res) =>
			{
				// A reply for a user who is no longer current is dropped, so a late reply cannot
				// set the state for the wrong account.
				if (requestWasSentForUser != UserInfo.CurrentUser) // in case user has logged out, got to another account and back
				{
					//this is needed to prevent calls of event by race of coroutines
					return;
				}

				// A successful request still fails if no licence qualifies; a failed request keeps
				// its own error code.
				LastRequestResult = (res == Result.SUCCESS ? CheckLicensesToCollaborate : res);
				LicenseState = LastRequestResult == Result.SUCCESS ? LicenseStateEnum.Valid : LicenseStateEnum.Invalid;
			};

			Debug.LogFormat("------------------- request licenses ---------------\nfor user: {0}, email: {1}", requestWasSentForUser.FullName, requestWasSentForUser.EMail);

			// Adds the verifying bit to the current state, which keeps Valid or Invalid set while
			// the check runs.
			LicenseState |= LicenseStateEnum.IsVerifying;

			RevisionControl.UpdateUserLicensesAsync(onRequestCompleted);
		}

		private void RequestLicensesWithDelay(float delay)
		{
			// Only one delayed request is pending at a time; calls made while it waits are
			// dropped, not queued.
			if (requestRoutine != null)
			{
				return;
			}

			requestRoutine = StartCoroutine(RequestLicensesWithDelayImpl(delay));
		}

		private IEnumerator RequestLicensesWithDelayImpl(float delay)
		{
			yield return new WaitForSeconds(delay);

			RequestLicenses();

			// Cleared only after the request is sent, so a trigger during the wait never starts a
			// second request.
			requestRoutine = null;
		}

		/// <summary>
		/// Assumes a signed-in user, because CurrentUser is dereferenced without a null check.
		/// </summary>
		public static Result CheckLicensesToCollaborate
		{
			get
			{
				var licenses = UserInfo.CurrentUser.GetLicenses();
				foreach (var license in licenses)
				{
					// Frozen licences never grant access, whatever their role.
					if (license.frozen != false)
					{
						continue;
					}

					if (license.role >= UserInfo.License.Role.COLABORATE)
					{
						return Result.SUCCESS;
					}
				}
				return Result.NOT_AUTHORIZED;
			}
		}
	}
}
