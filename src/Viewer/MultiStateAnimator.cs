/*
 * Swaps the Animator's controller for the one at a given index in a serialized list; out-of-range
 * indices are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MultiStateAnimator : MonoBehaviour {
    [SerializeField]
    Animator animator;

    [SerializeField]
    List<RuntimeAnimatorController> states;

    public void SetState(int i) {
        if(i < 0 || i >= states.Count)
            return;
        animator.runtimeAnimatorController = states[i];
    }
}
