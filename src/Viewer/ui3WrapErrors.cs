/*
 * Reports UI elements whose label text contains line breaks. TraverseHierarchy visits every
 * descendant of a transform depth-first. CheckWrapInLabel logs each Element label that holds a
 * newline or carriage return, along with the element's full name, and counts it in
 * fixablePlaceholders. Update clears the run flag that RunNextUpdate sets.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ui3WrapErrors : MonoBehaviour {
    [SerializeField]
    bool run;

    public void RunNextUpdate() {
        run = true;
    }

	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
        if (run) {
            run = false;
        }
	}

    int fixablePlaceholders = 0;
    
    void Run() {
    }

    void TraverseHierarchy(Transform t) {
        foreach (Transform child in t.transform) {
            CheckWrapInLabel(child);
            TraverseHierarchy(child);
        }
    }

    void CheckWrapInLabel (Transform t) {
        var el = t.GetComponent<ui.common.Element>();
        if (el == null)
            return;

        var label = el.label.text;

        if (!label.Contains("\n") && !label.Contains("\r"))
            return;


        Debug.LogFormat("Potentioal wrap error in {0}\n{1}", el.FullName, label);
        fixablePlaceholders++;
    }

}
