/*
 * Component that, while enabled, listens for project load and unload and attaches or detaches a
 * handler on each project's change event. Nonzero change flags are passed through
 * UnityDispatcher.BeginInvoke to ProjectChanged, which returns early when the flags are zero or no
 * project is loaded.
 */
using aux;
using UnityEngine;
using ralveto;
using vib.nav;

public class AutoSynchronization : MonoBehaviour
{
	void OnEnable()
	{
		// Without a ProjectOpener instance nothing is subscribed here, and OnDisable likewise
		// skips unsubscribing.
		if (Singleton<ProjectOpener>.Instance == null)
			return;
		Singleton<ProjectOpener>.Instance.AfterLoad += this.ProjectLoaded;
		LoadedProject.OnProjectWillUnloaded += this.ProjectUnLoaded;
	}
	void OnDisable()
	{
		if (Singleton<ProjectOpener>.Instance == null)
			return;
		Singleton<ProjectOpener>.Instance.AfterLoad -= this.ProjectLoaded;
		LoadedProject.OnProjectWillUnloaded -= this.ProjectUnLoaded;
	}

	void ProjectLoaded(Project project, bool willLoad3d)
	{
		if (project == null)
			return;
		project.ProjectChanged += this.ProjectChangedAsync;
	}

	void ProjectUnLoaded(Project project, bool onApplicatioQuit)
	{
		if (project == null)
			return;
		project.ProjectChanged -= this.ProjectChangedAsync;
	}


	void ProjectChangedAsync(Project.ChangesFlags flags)
	{
		if (flags == (Project.ChangesFlags)0)
			return;
		UnityDispatcher.BeginInvoke(() => ProjectChanged(flags));
	}

	void ProjectChanged(Project.ChangesFlags flags)
	{
		if (flags == (Project.ChangesFlags)0)
			return;
		var lp = LoadedProject.Instance;
		if (lp == null)
			return;
	}

}
