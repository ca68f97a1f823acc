/*
 * Runs filter presets and issue presets through Marker.api on top of a MarkerApiTests instance,
 * which gives each test a signed-in user and its own temporary folder. Its Open and Close reopen
 * the project between steps, so each check after a reopen reads the cache. Filter presets are
 * added, edited, reordered, deleted, exported and imported. Issue presets are added, changed and
 * deleted locally, and also synced from a web object that answers in parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using vim;
using Xunit;

namespace Core.Tests.Markers
{
    /// <summary>C3d: filter presets and issue presets of a project, kept by the cache across a reopen.</summary>
    public class PresetsTests : IDisposable
    {
        /// <summary>
        /// A new instance is built per test, so its constructor's login and folder setup run before
        /// each test, and its Dispose tears them down.
        /// </summary>
        readonly MarkerApiTests env = new MarkerApiTests();

        public void Dispose()
        {
            env.Dispose();
        }

        /// <summary>
        /// Builds a personal preset with one rule listing the given items and an ascending primary
        /// sort. The new GUID on each call keeps presets apart.
        /// </summary>
        static MarkerFilterPreset filter(string name, params string[] items)
        {
            var p = new MarkerFilterPreset(name, MarkerFilterPreset.ShareEnum.Personal,
                new List<MarkerFilterPreset.Rule> { new MarkerFilterPreset.Rule { RuleType = 3, FilterSet = 1, Items = new List<string>(items) } },
                new MarkerFilterPreset.SortingPreset { Primary = new MarkerFilterPreset.SortingPreset.Option { Type = 2, IsAscending = true } });
            p.AssignNewGuid();
            return p;
        }

        [Fact]
        public void FilterPresets_AddChangeReorderDelete_Persist()
        {
            env.Open();
            var api = Marker.api.FilterPresets;
            MarkerFilterPreset a = filter("Mine", "a@x.com"), b = filter("Roof", "roof");
            Assert.True(api.Add(new List<MarkerFilterPreset> { a, b }));
            // Adding a preset whose GUID is already loaded is refused.
            Assert.False(api.Add(new List<MarkerFilterPreset> { a }));   // already there

            var everyone = filter("All of us", "x");
            everyone.Share = MarkerFilterPreset.ShareEnum.Everyone;      // shared presets need a cloud project
            Assert.False(api.Add(new List<MarkerFilterPreset> { everyone }));

            // A copy of a with a new name and a second rule item; after the reopen, the stored
            // preset shows both edits.
            var edit = new MarkerFilterPreset(a) { Name = "Mine, open" };
            edit.Rules[0].Items.Add("b@x.com");
            Assert.True(api.Change(new List<MarkerFilterPreset> { edit }));
            // The order map is edited in place and Reorder stores it; after the reopen, a keeps
            // position 1.
            api.GetOrderMap()[b.GUID] = 0;
            api.GetOrderMap()[a.GUID] = 1;
            Assert.True(api.Reorder());
            Assert.True(api.Delete(new List<MarkerFilterPreset> { b }));
            env.Close();

            env.Open();
            List<MarkerFilterPreset> all;
            Marker.api.FilterPresets.GetAllLoaded(out all);
            // Only a remains after b is deleted, with its edited name, both items and the
            // ascending sort.
            var back = Assert.Single(all);
            Assert.Equal("Mine, open", back.Name);
            Assert.Equal(new[] { "a@x.com", "b@x.com" }, back.Rules[0].Items);
            Assert.True(back.Sorting.Primary.IsAscending);
            Assert.Equal(1, Marker.api.FilterPresets.GetOrderMap()[a.GUID]);
        }

        [Fact]
        public void FilterPresets_ExportImportFile()
        {
            env.Open();
            var a = filter("Mine", "a@x.com");
            string file = Path.Combine(env.Dir, "presets.bin");
            // Export writes the presets together with their order map; Import reads back the
            // preset and its position 4.
            Assert.True(Marker.api.FilterPresets.Export(file, new List<MarkerFilterPreset> { a }, new Dictionary<Guid, int> { { a.GUID, 4 } }).IsOk);
            List<MarkerFilterPreset> presets;
            Dictionary<Guid, int> order;
            Assert.True(Marker.api.FilterPresets.Import(file, out presets, out order).IsOk);
            Assert.Equal("Mine", Assert.Single(presets).Name);
            Assert.Equal(4, order[a.GUID]);
        }

        /// <summary>A cloud that answers the issue presets' GetAll in the parts a test sets.</summary>
        class PartsWeb : MarkerAPI.Web
        {
            /// <summary>
            /// Each pair holds the result and the presets of one answer; a failed part carries a
            /// null list.
            /// </summary>
            public List<KeyValuePair<ResultInfo, List<MarkerPreset>>> parts;
            /// <summary>
            /// Both switches report web operations as enabled.
            /// </summary>
            public override bool MarkerOperationEnabled() { return true; }
            public override bool MarkerWebOperationEnabled() { return true; }
            /// <summary>
            /// Answers only GetAll, calling answer once per part with that part's result and list.
            /// sync_complete is true only for the last part, and any other operation gets no
            /// answer.
            /// </summary>
            public override void PresetsOperationExec(MarkerPresetOperation op, Action<ResultInfo, MarkerPresetOperation> answer)
            {
                if (op.code != MarkerPresetOperation.Code.GetAll) return;
                for (int i = 0; i < parts.Count; i++)
                {
                    op.out_presets = parts[i].Value;
                    op.sync_complete = i == parts.Count - 1;
                    answer(parts[i].Key, op);
                }
            }
        }

        [Fact]
        public void IssuePresets_ASyncWhosePartFailed_DeletesNoneOfThatPartsPresets()
        {
            var web = new PartsWeb();
            Marker.api.SetWebAPI(web);
            var project = ralveto.Project.OpenOrCreate(Path.Combine(env.Dir, "cloud.vim"));
            // Unlike env.Open, the project is opened with a bucket reference built from its own
            // file path.
            Assert.True(Marker.api.OpenProject(new ralveto.ProjectReference("bucket-1", project.GetProjectReference().FilePath), project).IsOk);
            try
            {
                MarkerPreset a = new MarkerPreset(MarkerPreset.NodeRole.Node, "Leak") { StampAbbr = "LK" }, b = new MarkerPreset(MarkerPreset.NodeRole.Node, "Crack") { StampAbbr = "CR" };
                // First sync: a single successful, final part containing a and b loads both.
                web.parts = new List<KeyValuePair<ResultInfo, List<MarkerPreset>>> { new KeyValuePair<ResultInfo, List<MarkerPreset>>(ResultInfo.Ok, new List<MarkerPreset> { a, b }) };
                Marker.api.Presets.SyncList();
                Assert.NotNull(Marker.api.Presets.GetLoaded(b.GUID));

                web.parts = new List<KeyValuePair<ResultInfo, List<MarkerPreset>>> {      // b's part fails, the last one answers
                    new KeyValuePair<ResultInfo, List<MarkerPreset>>(ResultInfo.Ok, new List<MarkerPreset> { a }),
                    new KeyValuePair<ResultInfo, List<MarkerPreset>>(new ResultInfo(Result.NoConnections), null),
                    new KeyValuePair<ResultInfo, List<MarkerPreset>>(ResultInfo.Ok, new List<MarkerPreset>()) };
                // b is absent from the parts that answered, yet it stays loaded because the middle
                // part failed.
                Marker.api.Presets.SyncList();
                Assert.NotNull(Marker.api.Presets.GetLoaded(b.GUID));
            }
            finally
            {
                // Closed here because env.Open was not used, and env.Dispose only closes a project
                // it opened itself.
                Marker.api.CloseProject();
                project.Dispose();
            }
        }

        [Fact]
        public void IssuePresets_AddChangeDelete_Persist()
        {
            env.Open();
            var node = new MarkerPreset(MarkerPreset.NodeRole.Node, "Leak") { StampAbbr = "LK", Status = Marker.StatusEnum.InProgress };
            var noAbbr = new MarkerPreset(MarkerPreset.NodeRole.Node, "No stamp");
            // Add reports success for the list, while the preset without a StampAbbr is left out.
            Assert.True(Marker.api.Presets.Add(new List<MarkerPreset> { node, noAbbr }));
            Assert.Null(Marker.api.Presets.GetLoaded(noAbbr.GUID));      // a node needs a stamp abbreviation

            // The loaded preset is changed and passed back; the reopen shows the new title and the
            // status set at creation.
            var changed = Marker.api.Presets.GetLoaded(node.GUID);
            changed.Title = "Water leak";
            Assert.True(Marker.api.Presets.Change(new List<MarkerPreset> { changed }));
            env.Close();

            env.Open();
            Assert.Equal("Water leak", Marker.api.Presets.GetLoaded(node.GUID).Title);
            Assert.Equal(Marker.StatusEnum.InProgress, Marker.api.Presets.GetLoaded(node.GUID).Status);
            // The preset is deleted after a reopen, and the following reopen confirms the cache no
            // longer holds it.
            Assert.True(Marker.api.Presets.Delete(new List<MarkerPreset> { Marker.api.Presets.GetLoaded(node.GUID) }));
            env.Close();
            env.Open();
            Assert.Null(Marker.api.Presets.GetLoaded(node.GUID));
        }
    }
}
