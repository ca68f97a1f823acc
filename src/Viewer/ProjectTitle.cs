/*
 * Shows the loaded project's title, and the same text as the tooltip, on the Element attached to
 * this object. It updates whenever the project is switched or its properties change.
 */
using UnityEngine;
using ui.common;

[RequireComponent(typeof(Element))]
public class ProjectTitle : MonoBehaviour
{
    private Element projectTitle;

	// Use this for initialization
	void Start () 
    {
        this.projectTitle = GetComponent<Element>();
        LoadedProject.OnProjectWasChanged += Refresh;
        LoadedProject.OnProjectPropertiesWereChanged += Refresh;
	}

    /// <summary>
    /// Adapter for the two-argument change event. Only the new project matters.
    /// </summary>
    private void Refresh(ralveto.Project from, ralveto.Project to)
    {
        Refresh(to);
    }

    private void Refresh(ralveto.Project project)
    {
        // A null project, for example after the project is closed, clears the title.
        string title = project == null ? "" : project.Title;
        this.projectTitle.Title = title;
        this.projectTitle.Tooltip = title;
    }
}
