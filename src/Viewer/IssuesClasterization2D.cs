/*
 * Groups issue markers that lie close together on an image into clusters. Marker positions are
 * first scaled to pixels, and the merging runs on a thread-pool thread. Results go back to the
 * main thread through MainThreadActions and the OnClustersFound event. They arrive in batches
 * about every 450 ms, or as one delayed batch when delay is requested. Each new run, zoom change
 * or stop sets the stop flag on the shared ThreadDataObject of the previous job, and that worker
 * then checks the flag inside its loops.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using vim;

public class IssuesClasterization2D
{
    /// <summary>
    /// Gets the process id of the run, the clusters that survived in the reported index range, and
    /// the image size in pixels. It is raised on the main thread.
    /// </summary>
    public event System.Action<int, List<Cluster>, Vector2> OnClustersFound;
    private ThreadDataObject currentThreadObject;
    private const int fireResultsEveryMilliseconds = 450;


    public void Run(int proccessId, List<IssueSheetCache.MarkerCreateData> issues, float clusterPixelRadius, Vector2 imgSize, bool delayResults = false)
    {
        this.lastIssues = issues;
        this.lastclusterPixelRadius = clusterPixelRadius;
        // lastIssues keeps a reference to the caller's list. HandleZoomChanged reuses it later,
        // and StopAndClear empties that same list.
        StartProccessThread(proccessId, this.lastIssues, imgSize, this.lastclusterPixelRadius, delayResults);
    }
    public void HandleZoomChanged(int proccessId, Vector2 imgSize)
    {
        StartProccessThread(proccessId, this.lastIssues, imgSize, this.lastclusterPixelRadius, true);
    }
    public void StopAndClear()
    {
        this.StopCurrentThread();
        this.lastIssues.Clear();
    }
    private List<IssueSheetCache.MarkerCreateData> lastIssues = new List<IssueSheetCache.MarkerCreateData>();
    /// <summary>
    /// This radius is used by HandleZoomChanged when Run has not been called yet.
    /// </summary>
    private float lastclusterPixelRadius = 35;

    void StartProccessThread(int proccessId, List<IssueSheetCache.MarkerCreateData> issues, Vector2 imgSizePixels, float clusterRadiusPixels, bool delayResults)
    {
        this.StopCurrentThread();
        // Clusters are built on the calling thread before the job is queued, so the worker only
        // reads the list and mutates the Cluster objects.
        List<Cluster> clusters = new List<Cluster>(issues.Count);
        foreach (IssueSheetCache.MarkerCreateData issue in issues)
        {
            clusters.Add(new Cluster(issue, imgSizePixels, clusterRadiusPixels));
        }
        this.currentThreadObject = new ThreadDataObject()
        {
            proccessId = proccessId,
            stop = false,
            clusters = clusters,
            imgSizePixels = imgSizePixels,
            clusterRadiusPixels = clusterRadiusPixels,
            useDelay = delayResults
        };
        ThreadPool.QueueUserWorkItem(new WaitCallback(Run), this.currentThreadObject);
    }
    void StopCurrentThread()
    {
        if (this.currentThreadObject != null)
        {
            this.currentThreadObject.stop = true;
            this.currentThreadObject = null;
        }
    }
    void Run(object stateInfo)
    {
        ThreadDataObject data = stateInfo as ThreadDataObject;
        Vector2 imgSizePixels = data.imgSizePixels;
        float clusterRadiusPixels = data.clusterRadiusPixels;
        List<Cluster> clusters = data.clusters;
        int lastProccesedIndex = -1;

        int lastFireResultAfterIterationIndex = 0;
        Stopwatch sw = Stopwatch.StartNew();
        for (int i = 0; i < clusters.Count; i++)
        {
            if (data.stop) break;
            Cluster A = clusters[i];
            // Cluster i can only absorb later clusters, and it can only be absorbed while an
            // earlier index is the outer cluster. So once iteration i ends, every cluster at index
            // i or below is final. This is what allows the range up to i to be reported early.
            if (!A.consumedByAnotherCluster)
            {
                for (int j = i + 1; j < clusters.Count; j++)
                {
                    if (data.stop) break;
                    Cluster B = clusters[j];
                    if (B.consumedByAnotherCluster)
                        continue;
                    TryMergeClusters(A, B, clusterRadiusPixels);
                }
            }
            if (!data.stop && !data.useDelay)
            {
                // The elapsed time is turned into a 450 ms window number, for example 1000 ms
                // becomes window 2. A batch is sent each time the window number changes.
                int fireResultsAfterIterationIndex = Mathf.FloorToInt(((int)sw.ElapsedMilliseconds )/ fireResultsEveryMilliseconds);
                if (lastFireResultAfterIterationIndex != fireResultsAfterIterationIndex)
                {
                    lastFireResultAfterIterationIndex = fireResultsAfterIterationIndex;
                    SendPartialResultsToMainThread(data.proccessId, lastProccesedIndex + 1, i, clusters, imgSizePixels);
                    lastProccesedIndex = i;
                }
            }
        }
        if(data.useDelay)
        {
            // In delayed mode no partial batch is sent, so the window stays 0. The sleep pads the
            // total time to 450 ms: for example, 120 ms elapsed gives a 330 ms sleep. If the job
            // is stopped during the sleep, nothing is sent, so a burst of zoom changes delivers
            // only the last result.
            int delayTime = ((lastFireResultAfterIterationIndex + 1) * fireResultsEveryMilliseconds) - (int)sw.ElapsedMilliseconds;
            if (delayTime > 0)
                Thread.Sleep(delayTime);
        }
        if (!data.stop)
            SendPartialResultsToMainThread(data.proccessId, lastProccesedIndex + 1, clusters.Count - 1, clusters, imgSizePixels);
        sw.Stop();
    }
    void SendPartialResultsToMainThread(int proccessId, int fromIndex, int toIndex, List<Cluster> clusters, Vector2 imgSizePixels)
    {
        List<Cluster> result = new List<Cluster>();
        for (int i = fromIndex; i <= toIndex; i++)
        {
            Cluster c = clusters[i];
            if (!c.consumedByAnotherCluster)
                result.Add(c);
        }
        if (result.Count > 0)
            MainThreadActions.Add(() => { if (OnClustersFound != null) OnClustersFound(proccessId, result, imgSizePixels); });
    }
    void TryMergeClusters(Cluster a, Cluster b, float clusterRadiusPixels)
    {
        Vector2 dir = b.posPx - a.posPx;
        // This cheap per-axis box test rejects far pairs before the square root is computed.
        if (Mathf.Abs(dir.x) < clusterRadiusPixels && Mathf.Abs(dir.y) < clusterRadiusPixels)
        {
            float dist = dir.magnitude;
            // distLeft is each cluster's remaining reach. A merge needs the centers to be no
            // farther apart than the two reaches added together.
            if (dist <= a.distLeft + b.distLeft)
            {
                if (a.distLeft > dist + b.distLeft)
                {
                    a.distLeft -= dist;
                    a.posPx = b.posPx;
                }
                else if (b.distLeft > dist + a.distLeft)
                {
                    //a keeps its position
                }
                else
                {
                    //consume by equal parts
                    float delta = (dist + a.distLeft - b.distLeft) / 2f;
                    a.distLeft -= delta;
                    if (dist != 0)
                    {
                        Vector2 norm = dir / dist;
                        a.posPx += norm * delta;
                    }
                }
                // b's issues go into a, and b is then skipped by both loops and by the result
                // collection.
                a.issuesInfo.AddRange(b.issuesInfo);
                b.consumedByAnotherCluster = true;
            }
        }
    }
    public class Cluster
    {
        public List<IssueSheetCache.MarkerCreateData> issuesInfo;
        public Vector2 posPx;
        public float distLeft;
        public bool consumedByAnotherCluster;
        public Cluster(IssueSheetCache.MarkerCreateData issue, Vector2 pixelSize, float clusterRadiusPixels)
        {
            consumedByAnotherCluster = false;
            issuesInfo = new List<IssueSheetCache.MarkerCreateData>() { issue };
            // The marker position is scaled on each axis by the image size in pixels.
            posPx = new Vector2(issue.pos.x * pixelSize.x, issue.pos.y * pixelSize.y);
            distLeft = clusterRadiusPixels;
        }
    }
    class ThreadDataObject
    {
       public int proccessId;
       public bool stop;
       public List<Cluster> clusters;
       public Vector2 imgSizePixels;
       public float clusterRadiusPixels;
       public bool useDelay;
    }
}
