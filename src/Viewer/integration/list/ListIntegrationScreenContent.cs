/*
 * Integrations list page: SetVisible refreshes the Procore block before activating the page, and
 * the title format shown in the screen header is the integrations text.
 */
using UnityEngine;
using aux;
using integration.list.subviews;

namespace integration.list
{
	public class ListIntegrationScreenContent : MonoBehaviour, IIntegrationScreenContent
	{
		[SerializeField] private ProcoreBlock procore;
		
		private void Start()
		{
			procore.Init();
		}

		public string GetTitleFormat()
		{
			return UserText.Integrations;
		}

		public void SetVisible(bool value)
		{
			if (value)
			{
				Refresh();
			}
			
			gameObject.SetActive(value);
		}

		private void Refresh()
		{
			procore.Refresh();
		}
	}
}
