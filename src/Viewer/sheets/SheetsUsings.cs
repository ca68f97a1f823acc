// The sheet files name the cluster of IssueClustersView2D bare.
global using IssueCluster = IssueClustersView2D.IssueCluster;
