/*
 * Draws one clash row in the list. Refresh copies the model's caption, selection background and
 * border, and an optional status colour swatch into the widgets. The area button's click and
 * double-click are re-raised as parameterless events, which ClashModel subscribes to in SetView.
 * Status data comes from a static table built on first use and shared by every row.
 */
using UnityEngine ;
using System ;
using System.Collections.Generic;
using iGUI;
using ui.common;
using vim;



namespace ui.clashgroup
{
	public class ClashView : MonoBehaviour, IView
	{
		[SerializeField]
		public iGUIPanel container;

		[SerializeField]
		private Area areaButton;

		[SerializeField]
		private iGUILabel labelNum ;

		[SerializeField]
		private iGUIElement highlightBordersContainer ;

		[SerializeField]
		private iGUIPanel statusContainer ;
		[SerializeField]
		private iGUIPanel statusColor ;

		private ClashModel model;

		public event Action onAreaClicked ;
		public event Action onAreaDoubleClicked ;

		/// <summary>
		/// Drops every subscriber at once, whereas ClashModel.ForgetView removes only its own two
		/// handlers.
		/// </summary>
		public 
		void ResetEvents()
		{
			onAreaClicked = null;
			onAreaDoubleClicked = null;
		}
		
		#region callback
		
		/// <summary>
		/// Wiring happens in Awake, so areaButton must already be assigned in the inspector.
		/// </summary>
		void Awake()
		{
			areaButton.clickCallback += AreaClicked ;
			areaButton.doubleClickCallback += AreaButton_doubleClickCallback;
		}
		#endregion


		#region model
		/// <summary>
		/// The model is kept only for reading here; the view does not subscribe to it.
		/// </summary>
		public void Refresh(ClashModel pModel)
		{
			model = pModel;

			labelNum.label.text = model.caption ;
			if (pModel.selected)
				container.backgroundColor = MarkerElementView.backBlue;
			else
				container.backgroundColor = Color.white;

			highlightBordersContainer.setEnabled(pModel.selected);

			// A null status hides the whole swatch container instead of showing a default colour.
			Status status = ClashView.GetClashStatusData(model.data, model.clashItem);
			if (status != null)
			{
				statusContainer.setEnabled(true);

				statusColor.backgroundColor = status.color;
			}
			else
			{
				statusContainer.setEnabled(false);
			}
		}
		#endregion


		new public
		GameObject gObject
		{
			get
			{
				return gameObject ;
			}
		}

		public 
		void SetY(float y)
		{
			// Only the vertical position changes; x, width and height keep their values.
			container.positionAndSize.y = y ;
		}

		#region  Callbacks

		private 
		void AreaClicked()
		{
			if (onAreaClicked != null)
				onAreaClicked() ;
		}

		void AreaButton_doubleClickCallback()
		{
			if (onAreaDoubleClicked != null)
				onAreaDoubleClicked();
		}
		#endregion

		#region Status

		public class Status
		{
			public Marker.Clash.NavisworksClashStatus navisStatus;
			public string name;
			public Color color;
		}

		/// <summary>
		/// Public and nullable: setting it to null makes the next read of navisStatus2Data rebuild
		/// the five entries.
		/// </summary>
		public static Dictionary<Marker.Clash.NavisworksClashStatus, Status> _navisStatus2Data = null;

		public static Dictionary<Marker.Clash.NavisworksClashStatus, Status> navisStatus2Data
		{
			get
			{
				if (_navisStatus2Data == null)
				{
					_navisStatus2Data = new Dictionary<Marker.Clash.NavisworksClashStatus, Status>();

					Status new0 = new Status() { navisStatus = Marker.Clash.NavisworksClashStatus.New, name = "New", color = ColorsDef.FromInt(204, 41, 41)};
					_navisStatus2Data[Marker.Clash.NavisworksClashStatus.New] = new0;

					Status active1 = new Status() { navisStatus = Marker.Clash.NavisworksClashStatus.Active, name = "Active", color = ColorsDef.FromInt(255, 140, 25) };
					_navisStatus2Data[Marker.Clash.NavisworksClashStatus.Active] = active1;

					Status reviewed2 = new Status() { navisStatus = Marker.Clash.NavisworksClashStatus.Reviewed, name = "Reviewed", color = ColorsDef.FromInt(29, 133, 237) };
					_navisStatus2Data[Marker.Clash.NavisworksClashStatus.Reviewed] = reviewed2;

					Status approved3 = new Status() { navisStatus = Marker.Clash.NavisworksClashStatus.Approved, name = "Approved", color = ColorsDef.FromInt(44, 185, 44) };
					_navisStatus2Data[Marker.Clash.NavisworksClashStatus.Approved] = approved3;

					Status resolved4 = new Status() { navisStatus = Marker.Clash.NavisworksClashStatus.Resolved, name = "Resolved", color = ColorsDef.FromInt(255, 255, 25) };
					_navisStatus2Data[Marker.Clash.NavisworksClashStatus.Resolved] = resolved4;
				}

				return _navisStatus2Data;
			}

		}

		/// <summary>
		/// Returns a status only when the marker's clash version is at least ClashDetectiveV2 and
		/// the item's status is one of the table's five keys. For example, an older-version marker
		/// gets null even if its item has a known status. marker and marker.clash must not be null.
		/// </summary>
		static public Status GetClashStatusData(Marker marker, Marker.ClashItem clashItem)
		{
			Status status = null;
			if (marker.clash.version >= Marker.Clash.Version.ClashDetectiveV2 && navisStatus2Data.ContainsKey(clashItem.navisworks_status))
			{
				status = navisStatus2Data[clashItem.navisworks_status];
			}

			return status;

		}
		#endregion
	}
}
