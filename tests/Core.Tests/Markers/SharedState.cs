using Xunit;

// The signed-in user (vim.UserInfo.CurrentUser), the cloud address (amazon.lib.Web) and the issue list
// (vim.Marker.api) are one per process, so the tests that use them must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
