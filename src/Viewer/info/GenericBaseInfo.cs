/*
 * Base class for info fields that supply data to a GUI controller. Init builds the first view data
 * once, and View stores the GUI elements and either registers this object as the controller's data
 * provider or clears the controller. GetData returns the latest cached data. Subclasses must call
 * Init from their constructor before View; RefreshViewData(true) rebuilds the data and raises
 * OnDataChanged so a bound controller can redraw.
 */
using System;
using UnityEngine;
using ui;

namespace info
{
    public abstract class GenericBaseInfo<DATA, CONTROLLER> : IDataProvider<DATA>, ICommonInfoField where CONTROLLER : ISetProvider<IDataProvider<DATA>>, IClearable
    {
		protected DATA refreshData;
        protected MarkerInfoGuiElements ge;
        protected abstract CONTROLLER Controller { get; }
        private bool calledInit = false;

        public event Action OnDataChanged;

        protected virtual void Init()
        {
            // A second Init only logs an error and leaves the cached data as it was.
            if (calledInit)
            {
                Debug.LogError("Second call init: " + GetType());
                return;
            }
            calledInit = true;
            // No change event on the first build, since nothing is bound to this provider yet.
            RefreshViewData(false);
        }

		protected void RefreshViewData(bool callChange)
		{
			refreshData = GetViewData();
            if (callChange)
            {
                CallDataChanged();
            }
		}

        protected abstract DATA GetViewData();

        public virtual void View(MarkerInfoGuiElements ge) 
		{
            // A missing Init is only logged; binding still goes on with whatever refreshData
            // holds.
            if (!calledInit)
            {
                Debug.LogError("Forgot to call init: " + GetType());
            }
			this.ge = ge;
            
			// Controller is read after ge is assigned, because subclasses resolve their controller
			// from ge.
			if (HasDataForController())
			{
				Controller.SetProvider(this);
			}
			else
			{
				Controller.Clear();
			}
		}

        protected abstract bool HasDataForController();
        
        public DATA GetData()
		{
			return refreshData;
		}

		protected void CallDataChanged()
        {
            if (OnDataChanged != null)
		    {
			    OnDataChanged();
		    }
        }


		public void RefreshAccessibility()
		{
			RefreshViewData(true);
		}
    }
}
