/*
 * Writes the loaded project's title into a UI Text whenever the project is switched or its
 * properties change, and writes an empty string when there is no project.
 */
using UnityEngine;
using UnityEngine.UI;
public class ProjectTitle5 : MonoBehaviour
{
    [SerializeField]
    private Text projectTitle;

	// Use this for initialization
	void Start () 
    {
        LoadedProject.OnProjectWasChanged += Refresh;
        LoadedProject.OnProjectPropertiesWereChanged += Refresh;
	}

    /// <summary>
    /// Only the project being switched to is shown.
    /// </summary>
    private void Refresh(ralveto.Project from, ralveto.Project to)
    {
        Refresh(to);
    }

    private void Refresh(ralveto.Project project)
    {
        this.projectTitle.text = project == null ? "" : project.Title;
    }
}
