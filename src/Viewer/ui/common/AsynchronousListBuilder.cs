/*
 * Runs a list build on a WorkersQueue worker, one at a time, since Build does nothing while a
 * worker is set. Assigning BuildWorker hooks its OnEnded and raises BuildStarted; clearing it
 * raises BuildStoped. EndWork clears the worker when that same worker ends and ignores the end of
 * a stale one, while CancelBuilding cancels and clears it directly.
 */
using UnityEngine;
using vim;

namespace ui.common {
public abstract class AsynchronousListBuilder : ListBuilder
{
  private vim.WorkersQueue.Worker _buildWorker;
  public vim.WorkersQueue.Worker BuildWorker
  {
    get
    {
      return _buildWorker;
    }

    protected set
    {
      if( _buildWorker == value) {
        return;
      }
      _buildWorker = value;
      if ( _buildWorker != null) {
        _buildWorker.OnEnded += EndWork;
        BuildStarted();
      } else {
        BuildStoped();
      }
    }
  }

  public override void Build()
  {
    if( null != BuildWorker) {
      return;
    }
    BuildInternal();
  }

  public override void CancelBuilding()
  {
    if ( null == BuildWorker) {
      return;
    }
    Debug.Log("------------\n" + this + " has been canceled");
    BuildWorker.cancel();
    BuildWorker = null;
  }

  void EndWork(vim.WorkersQueue.Worker worker)
  {
    if ( BuildWorker != worker) {
      return;
    }    
    BuildWorker.OnEnded -= EndWork;    
    BuildWorker = null;
  }
  
  protected abstract void BuildInternal();
}

}
