/*
 * Works out which loaded scene a point, a camera view or a sheet viewport belongs to. It casts
 * bundles of rays into the scene and adds up, for each unique scene id, how many hits it gets or
 * how close they are. Each constructor runs one binding strategy and stores the chosen id in
 * sceneId, and GetBind wraps that id in a vim.Marker.Bind3d. Issue binding runs up to three ray
 * stages that feed one shared weight dictionary, and it stops early once one scene clearly leads.
 * Sheet and viewpoint binding run a single stage and take the top weight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using Debug = UnityEngine.Debug;
using UnityEngine;
using vim;
using vim2unity;

public class SceneBinding
{
    /// <summary>
    /// Zero means unbound. GetMax, the decision routine and the raycast id filter all treat 0 as
    /// "no scene", so a scene id of 0 is never chosen.
    /// </summary>
    public const ulong NOT_VALID_BIND = 0;

    private bool logging = false;
    /// <summary>
    /// Set by the constructor's binding run. It stays NOT_VALID_BIND when nothing is found or no
    /// scene is loaded.
    /// </summary>
    private ulong sceneId;

    /// <summary>
    /// Set by RaycastAndFillScene2WeightDict whenever any ray hits something within its distance
    /// range, even a collider that maps to no scene. BindIssue reads it to decide whether the
    /// screen-cone stage runs.
    /// </summary>
    private bool didHitSomeObjects = false;

    /// <summary>
    /// Returns null for NOT_VALID_BIND, so an unbound result gives callers no bind at all rather
    /// than a bind to scene 0.
    /// </summary>
    public static vim.Marker.Bind3d CreateBind(ulong sceneId)
    {
        if (sceneId < 0 || sceneId == NOT_VALID_BIND)
            return null;
        return new vim.Marker.Bind3d(sceneId);
    }

    public vim.Marker.Bind3d GetBind()
    {
        return CreateBind(sceneId);
    }

    public SceneBinding(Vector3 issuePosition, Vector3 camPosition, Vector3 camForward)
    {
        BindIssue(issuePosition, camPosition, camForward);
    }

    public SceneBinding(ralveto.Project.Sheet sheetDoc, vim.SViewPort viewport)
    {
        BindSheet(sheetDoc, viewport);
    }

    public SceneBinding(SViewPoint viewpoint)
    {
        BindViewpoint(viewpoint);
    }

    /// <summary>
    /// Runs the stages from most to least local: a sphere of rays around the issue (multiplier 1),
    /// a cone from the camera toward the issue (0.7), then a cone straight out of the camera (0.4).
    /// Weights build up in one dictionary, so a later stage can only tip a scene that earlier
    /// stages left undecided. Without a clear winner, the heaviest scene is taken anyway.
    /// </summary>
    void BindIssue(Vector3 issuePosition, Vector3 camPosition, Vector3 camForward)
    {
        if (!SceneLoader.IsLoaded)
        {
            DebugLog("IssueSceneBinding cant bind from camera : No Scene Loaded ");
            return;
        }

        // When the camera is within 4.92126 units of the issue, the first two stages are skipped
        // and the screen-cone stage always runs.
        var pointsAreVeryClose = (issuePosition - camPosition).magnitude < 4.92126f;

        Dictionary<ulong, double> weights = new Dictionary<ulong, double>();
        if (!pointsAreVeryClose)
        {
            DebugLog("1 IssueSceneBinding CastSphere");
            Dictionary<ulong, double> testWeight = CastSphere(issuePosition , 6.56168f);
            sceneId = Add_New_Weights_And_Deside_If_WeHave_The_Winner_Scene(weights, testWeight, 1f, 1.65f);
            if (sceneId != NOT_VALID_BIND)
                return;
        }

        if (!pointsAreVeryClose)
        {
            DebugLog("2 IssueSceneBinding CastConeToTheIssue");
            Dictionary<ulong, double> testWeight2 = CastConeToTheIssue(issuePosition, camPosition);
            sceneId = Add_New_Weights_And_Deside_If_WeHave_The_Winner_Scene(weights, testWeight2, 0.7f, 1.65f);
            if (sceneId != NOT_VALID_BIND)
                return;
        }

        // && binds tighter than ||, so this stage runs when the points are close, or when earlier
        // stages hit nothing at all and left no weights. Any earlier in-range hit, even on a
        // non-scene collider, sets didHitSomeObjects and skips it.
        if (pointsAreVeryClose || !didHitSomeObjects && weights.Count == 0)
        {
            DebugLog("3 IssueSceneBinding CastConeIntoScreen");
            Dictionary<ulong, double> testWeight3 = CastConeIntoScreen(camPosition, camForward);
            sceneId = Add_New_Weights_And_Deside_If_WeHave_The_Winner_Scene(weights, testWeight3, 0.4f, 1.65f);
            if (sceneId != NOT_VALID_BIND)
                return;
        }

        DebugLog("4 IssueSceneBinding pick max");
        // Fallback choice without the sureness test; it gives NOT_VALID_BIND when no weights were
        // collected.
        ulong potentialScene = GetMax(weights);
        LogWeights(weights);
        DebugLog("IssueSceneBinding we have a not sure winner: "+ potentialScene );
        sceneId = potentialScene;
    }

    /// <summary>
    /// Single stage with no sureness check. A null sheet or viewport yields an empty weight set and
    /// therefore NOT_VALID_BIND.
    /// </summary>
    void BindSheet(ralveto.Project.Sheet sheetDoc, vim.SViewPort viewport)
    {
        DebugLog("Cast Sheet");
        Dictionary<ulong, double> sheetWeights = CastSheet(sheetDoc, viewport);
        sceneId = GetMax(sheetWeights);
        LogWeights(sheetWeights);
    }

    void BindViewpoint(vim.SViewPoint viewpoint)
    {
        DebugLog("BindViewpoint CastConeIntoScreen");
        Dictionary<ulong, double> sheetWeights = CastConeIntoScreen(viewpoint.camera.position.toUnity2() , viewpoint.camera.forward.toUnity2());
        sceneId = GetMax(sheetWeights);
        LogWeights(sheetWeights);
    }

    /// <summary>
    /// Returns the key with the strictly largest positive value. On ties the first one enumerated
    /// wins, and an empty or all-zero dictionary gives NOT_VALID_BIND.
    /// </summary>
    ulong GetMax(Dictionary<ulong, double> scene2weight)
    {
        ulong res = NOT_VALID_BIND;
        double max = 0;
        foreach (var kvp in scene2weight)
        {
            if (kvp.Value > max)
            {
                max = kvp.Value;
                res = kvp.Key;
            }
        }

        return res;
    }

    // MNTT-2904 : this intends to decide sureness of the scene issue points into
    ulong Add_New_Weights_And_Deside_If_WeHave_The_Winner_Scene(Dictionary<ulong, double> current, Dictionary<ulong, double> newWeights, float multiplier = 1.0f , float decideThreshold = 1.65f )
    {
        // Normalizes this stage's weights so its top scene scores 1, scales them by multiplier,
        // adds them to the running totals, then tests for a clear leader. Example: totals {A:1,
        // B:0.8} give a ratio of 1.25, below 1.65, so there is no winner. A cone stage of {A:0.5,
        // B:1} at 0.7 then adds {A:0.35, B:0.7}, giving {A:1.35, B:1.5}, which is still undecided.
        Normalizeweights(newWeights);
        DebugLog("normalized new weights:");
        LogWeights(newWeights);

        AddWeights(current, newWeights, multiplier);
        DebugLog("after add:");
        LogWeights(current);

        if (current.Count == 0)
        {
            DebugLog("No ids");
            return NOT_VALID_BIND;
        }

        // A lone scene wins outright, whatever its weight.
        if (current.Count == 1)
        {
            DebugLog("we have a single scene: " + current.Keys.First());
            return current.Keys.First();
        }

        if (current.Count > 1)
        {
            // Sorting a copy of the values ascending puts the leader last and the runner-up before
            // it. The leader must beat the runner-up by more than decideThreshold times; for
            // example 1.0 against 0.5 gives 2.0 > 1.65.
            var secondMaxAndTheFirsts = current.Values.ToList();
            secondMaxAndTheFirsts.Sort();

            double maxValue = secondMaxAndTheFirsts[secondMaxAndTheFirsts.Count - 1];
            double secondMaxValue = secondMaxAndTheFirsts[secondMaxAndTheFirsts.Count - 2];
            if (maxValue / secondMaxValue > decideThreshold)
            {
                ulong sceneIdOfwinner = GetMax(current);
                DebugLog("we have a winner: " + sceneIdOfwinner +" " + maxValue + " vs " + secondMaxValue);

                return sceneIdOfwinner;
            }
        }

        return NOT_VALID_BIND;
    }

    /// <summary>
    /// Casts 60 rays from the issue point. For each of up and down it casts one axial ray plus
    /// rings tilted 15, 30, 45, 60 and 75 degrees off that axis, 26 rays per axis, then one
    /// horizontal ring of 8. Hits count only inside thresholdDist and weigh 1/sqrt(distance), so
    /// nearer surfaces score more.
    /// </summary>
    Dictionary<ulong, double> CastSphere(Vector3 issuePosition , float thresholdDist)
    {
        var directions = new List<Ray>();
        var axis = Vector3.up;

        // up and down 
        for (int i = 0; i < 2; i++)
        {
            directions.AddRange(RaysInCone(issuePosition, axis, 1, 0f)); // 1
            // aperture 30 , phase 30
            directions.AddRange(RaysInCone(issuePosition, axis, 3, 30f, 30f)); // 3
            // aperture 60 , phase 50
            directions.AddRange(RaysInCone(issuePosition, axis, 4, 60f, 50f)); // 4
            // axis 90 , no phase
            directions.AddRange(RaysInCone(issuePosition, axis, 5, 90f)); // 5
            directions.AddRange(RaysInCone(issuePosition, axis, 6, 120f, 30f)); // 6
            directions.AddRange(RaysInCone(issuePosition, axis, 7, 150f, 50f)); // 7
            // Flipping the axis makes the second pass mirror the first into the lower hemisphere.
            axis = -axis; 
        }
        directions.AddRange(RaysInCone(issuePosition, Vector3.up, 8, 180f));
        
        return RaycastAndFillScene2WeightDict(directions, true, 0 , thresholdDist);
    }

    Dictionary<ulong, double> CastConeToTheIssue(Vector3 issuePosition, Vector3 camPosition)
    {

        var distance = (issuePosition - camPosition).magnitude;
        // The full cone angle is atan(1/sqrt(d)) in degrees and narrows with distance; d = 16
        // gives atan(0.25), about 14 degrees.
        var horAperture = Mathf.Atan2(Mathf.Sqrt(distance), distance) * Mathf.Rad2Deg;

        DebugLog("angle " + horAperture);

        var directions = new List<Ray>();
        var camForward = issuePosition - camPosition;
        directions.AddRange(RaysInCone(camPosition, camForward, 3, horAperture));
        directions.AddRange(RaysInCone(camPosition, camForward, 7, horAperture/2f, 20));
        directions.AddRange(RaysInCone(camPosition, camForward, 3, horAperture/4f));
        directions.AddRange(RaysInCone(camPosition, camForward, 1, 0));
        // Only hits between 0.5 and 1.5 times the camera-to-issue distance count, each as 1. At d
        // = 16 that is the open range 8 to 24, so surfaces near the issue's depth score.
        float hysteresisPercentage = 0.50f;

        return RaycastAndFillScene2WeightDict(directions, false, (1.0f-hysteresisPercentage) * distance, (1.0f+hysteresisPercentage)*distance );
    }

    /// <summary>
    /// Fifteen rays from the camera: the forward ray plus rings 7.5, 15 and 30 degrees off it, each
    /// hit counted as 1 out to 1000000 units.
    /// </summary>
    Dictionary<ulong, double> CastConeIntoScreen(Vector3 camPosition, Vector3 camForward)
    {
        var directions = new List<Ray>();
        var camF = camForward;
        directions.AddRange(RaysInCone(camPosition, camF, 1, 0));
        directions.AddRange(RaysInCone(camPosition, camF, 4, 15));
        directions.AddRange(RaysInCone(camPosition, camF, 4, 30 , 45));
        directions.AddRange(RaysInCone(camPosition, camF, 6, 60));

        return RaycastAndFillScene2WeightDict(directions , false , 0, 1000000f);
    }

    /// <summary>
    /// Maps the viewport's four corners from port coordinates into the scene and takes the midpoint
    /// of top-left and bottom-right as the centre. It shoots 20 rays along the port view direction:
    /// five straight ones from the corners and centre, a 45-degree ring at the centre, and a ring
    /// at each point 40 percent of the way from centre to a corner. Hits count 1 each out to
    /// 328.08398 units.
    /// </summary>
    Dictionary<ulong, double> CastSheet(ralveto.Project.Sheet sheetDoc, vim.SViewPort viewport)
    {
        if (sheetDoc == null || sheetDoc.sheet == null || viewport == null)
            return new Dictionary<ulong, double>();

        var topLeft = SheetsHelper.TransformPortPos2Scene(sheetDoc, viewport, new UnityEngine.Vector2(0, 0));
        var topRight = SheetsHelper.TransformPortPos2Scene(sheetDoc, viewport, new UnityEngine.Vector2(1, 0));
        var bottomLeft = SheetsHelper.TransformPortPos2Scene(sheetDoc, viewport,  new UnityEngine.Vector2(0, 1));
        var bottomRight = SheetsHelper.TransformPortPos2Scene(sheetDoc, viewport, new UnityEngine.Vector2(1, 1));
        var center = (topLeft + bottomRight) / 2.0f;     
        var viewDir = SheetsHelper.GetPortViewDir(sheetDoc, viewport);
            
        var directions = new List<Ray>();
        directions.Add(new Ray(topLeft, viewDir));
        directions.Add(new Ray(topRight, viewDir));
        directions.Add(new Ray(bottomLeft, viewDir));
        directions.Add(new Ray(bottomRight, viewDir));
        directions.Add(new Ray(center, viewDir));
        directions.AddRange(RaysInCone(center, viewDir, 3, 90));
        directions.AddRange(RaysInCone( center *0.6f+ topLeft*0.4f , viewDir, 3, 90, 30));
        directions.AddRange(RaysInCone(center * 0.6f + bottomLeft * 0.4f, viewDir, 3, 90, 30));
        directions.AddRange(RaysInCone(center * 0.6f + topRight * 0.4f, viewDir, 3, 90, 30));
        directions.AddRange(RaysInCone(center * 0.6f + bottomRight * 0.4f, viewDir, 3, 90, 30));

        return RaycastAndFillScene2WeightDict(directions , false ,0 , 328.08398f);
    }

    /// <summary>
    /// Each ray adds at most one hit. That hit must lie strictly between minDist and maxDist and
    /// belong to a SceneBuilder.Obj with a non-zero unique scene id. Its weight is 1, or
    /// 1/sqrt(distance) with useDistSqrWeight; a hit 4 units away adds 0.5. With no opened
    /// SceneBuilder, every ray is skipped and the result is empty.
    /// </summary>
    Dictionary<ulong, double> RaycastAndFillScene2WeightDict(List<Ray> rays, bool useDistSqrWeight, float minDist = 0, float maxDist = float.MaxValue)
    {
        var scene2weight = new Dictionary<ulong, double>();

        foreach (var ray in rays)
        {
            SceneBuilder.RaycastHitObj outHit;

            var sbuilder = SceneBuilder.Instance;
            if (sbuilder != null && sbuilder.IsOpened)
            {
                // Shift binds tighter than |, so the mask keeps every layer except the marker and
                // section layers, and rays pass through markers.
                var rmask = ~(1 << Scene2.layerMarkersS | 1 << Scene2.layerSectionS);
                var hitted = sbuilder.Raycast(ray, out outHit, maxDist, rmask);
                if (hitted)
                {
                    float dist = (outHit.point - ray.origin).magnitude;
                    if (minDist < dist && dist < maxDist)
                    {
                        didHitSomeObjects = true;
                        var sceneObj = outHit.obj as SceneBuilder.Obj;
                        if (sceneObj != null)
                        {
                            var id = sbuilder.Obj_GetUniqueSceneId(sceneObj);
                            if (id != NOT_VALID_BIND)
                            {
                                double invRootWeight;
                                if (useDistSqrWeight)
                                {
                                    invRootWeight = 1.0f / Mathf.Sqrt(dist);
                                }
                                else
                                {
                                    invRootWeight = 1.0f;
                                }
                                if (scene2weight.ContainsKey(id))
                                {
                                    scene2weight[id] = scene2weight[id] + invRootWeight;
                                }
                                else
                                {
                                    scene2weight[id] = invRootWeight;
                                }
                            }
                            else
                            {
                                DebugLog1("id NOT_VALID_BIND");
                            }

                        }
                        else
                        {
                            if (logging)
                            {
                                if (outHit.obj != null)
                                {
                                    if (outHit.obj is GameObject)
                                    {
                                        var go = outHit.obj as GameObject;
                                        DebugLog1("gameob collider " + go.name);
                                    }
                                    else
                                    {
                                        DebugLog1("not object collider " + outHit.obj.GetType());
                                    }
                                }
                                else
                                {
                                    DebugLog1("hit null object");
                                }
                            }
                        }
                    }
                    else
                    {
                        DebugLog1("not in range");
                    }
                }
                else
                {
                    DebugLog1("no hit");
                }
            }
            else
            {
                DebugLog("no scene");
            }
        }


        return scene2weight;
    }

    /// <summary>
    /// Divides every weight by the largest so the top scene becomes 1; for example {A:4, B:2}
    /// becomes {A:1, B:0.5}. An empty dictionary, or one with no positive weight, is left as it is.
    /// </summary>
    void Normalizeweights(Dictionary<ulong, double> scene2weight)
    {
        ulong maxKey = NOT_VALID_BIND;
        double max = 0;
        foreach (var kvp in scene2weight)
        {
            if (kvp.Value > max)
            {
                max = kvp.Value;
                maxKey = kvp.Key;
            }
        }

        if (maxKey != NOT_VALID_BIND)
        {
            // Looping over a copied key list lets the body assign values without enumerating the
            // dictionary it changes.
            foreach (var id in scene2weight.Keys.ToList())
            {
                scene2weight[id] = scene2weight[id] / max;
            }
        }
    }

    /// <summary>
    /// Adds each new weight times multiplier into the totals, creating entries for scenes not yet
    /// present.
    /// </summary>
    void AddWeights(Dictionary<ulong, double> scene2weight , Dictionary<ulong, double> newWeights, float multiplier)
    {
        foreach (var kvp in newWeights)
        {
            var key = kvp.Key;
            if (scene2weight.ContainsKey(key))
            {
                scene2weight[key] = scene2weight[key] + newWeights[key] * multiplier;
            }
            else
            {
                scene2weight[key] = newWeights[key] * multiplier;
            }
        }
    }

    void LogWeights(Dictionary<ulong, double> scene2weight)
    {
        if (logging)
        {
            foreach (var kvp in scene2weight)
            {
                DebugLog("scene weight: " + kvp.Key + " : " + string.Format("{0:###.00}", kvp.Value));
            }
        }
    }

    /// <summary>
    /// Builds raysCount rays from one origin on a cone around forward whose full opening is
    /// apexAngle. Forward is tilted by half the apex about a perpendicular axis, then spun around
    /// forward in steps of 360/raysCount starting at phaseAngle. Example: 4 rays with apex 30 and
    /// phase 45 lie 15 degrees off axis at 45, 135, 225 and 315 degrees around it. Apex 0 gives
    /// rays along forward itself.
    /// </summary>
    List<Ray> RaysInCone(Vector3 position, Vector3 forward, int raysCount, float apexAngle, float phaseAngle = 0)
    {
        forward = forward.normalized;
        Vector3 axis;
        // When forward is near vertical (|dot| of 0.99 or more), its cross product with up is
        // almost zero, so left supplies the perpendicular axis instead.
        if (Mathf.Abs(Vector3.Dot(forward, Vector3.up)) < 0.99f)
            axis = Vector3.Cross(forward, Vector3.up).normalized;
        else
            axis = Vector3.Cross(forward, Vector3.left).normalized;

        List<Ray> rays = new List<Ray>();

        var tmpForward = Quaternion.AngleAxis(-apexAngle * 0.5f, axis) * forward;
        for (int i = 0; i < raysCount; i++)
        {
            var dir = Quaternion.AngleAxis(phaseAngle + i * 360.0f / raysCount, forward) * tmpForward;
            var ray = new Ray(position, dir);
            rays.Add(ray);
        }

        return rays;
    }

    /// <summary>
    /// DebugLog1 prints plain messages and DebugLog prints warnings; both print only while logging
    /// is true.
    /// </summary>
    void DebugLog1(string str)
    {
        if (logging)
        {
            Debug.Log(str);
        }
    }

    void DebugLog(string str)
    {
        if (logging)
        {
            Debug.LogWarning(str);
        }
    }
}
