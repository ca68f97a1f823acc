/*
 * Issue marker drawn by a Renderer on the same object: visibility switches that renderer on and
 * off, and GetColor returns its material colour made fully opaque.
 */
using UnityEngine;
using Core;
using aux;

public abstract class SceneIssueGO : SceneIssueBase
{
    protected Renderer mRenderer;
    protected override void Awake()
    {
        base.Awake();
        mRenderer = GetComponent<Renderer>();
    }

    protected override void ToggleRenderer(bool render)
    {
        mRenderer.enabled = render;
    }

    public override Color GetColor()
    {
        var c = mRenderer.material.color;
        c.a = 1;
        return c;
    }
}
