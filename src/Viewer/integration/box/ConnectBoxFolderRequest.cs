/*
 * Wraps one request that adds a Box shortcut for a chosen folder and reports the outcome through
 * callbacks given to the constructor. Cancel only drops both callbacks. A result that arrives
 * afterwards then does nothing on success, and on failure is posted to the global message queue
 * instead of the caller.
 */
using System;
using loader;
using amazon.lib;
using static amazon.lib.Box;
using aux;

namespace integration.box
{
	public class ConnectBoxFolderRequest : ICancelable
	{
		private Action onSuccess;
		private Action<string> onError;

		public ItemShort folder { get; private set; }

		public ConnectBoxFolderRequest(ItemShort folder, Action onSuccess, Action<string> onError)
		{
			this.folder = folder;
			this.onSuccess = onSuccess;
			this.onError = onError;
		}

		public void Call()
		{
			BoxHelper.RequestAddShortcut(folder.id, folder.name, HandleRequestDone);
		}

		public void Cancel()
		{
			onSuccess = null;
			onError = null;
		}

		/// <summary>
		/// Both failure branches fill the same format string with the folder name and the result's
		/// user info.
		/// </summary>
		private void HandleRequestDone(ResultInfo resultInfo)
		{
			if (resultInfo.IsOk)
			{
				onSuccess?.Invoke();
			}
			else
			{
				if (onError == null)
				{
					messagesqueue.MessagesQueue.Instance.AddSimpleMessage(messagesqueue.Severity.Error, 
					                                                      UserText.ProjectIntegrations, 
					                                                      UserText.FailedToConnectBoxFolderFormat,
					                                                      folder.name,
					                                                      resultInfo.UserInfo);
				}
				else
				{
					var text = String.Format(UserText.FailedToConnectBoxFolderFormat,
					                         folder.name,
					                         resultInfo.UserInfo);
					onError(text);
				}
			}
		}
	}
}
