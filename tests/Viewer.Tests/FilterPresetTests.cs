/*
 * Saves an issue filter preset that keeps only in-progress issues, then reopens the local project
 * and checks that the preset comes back and still filters. The local rules become API rules
 * through CreateApiRulesFromLocal and are stored with FilterPresets.Add. After Close and Open they
 * come back through CreateLocalRulesFromApi into a FilteringPreset, which IssuesFilteringCore
 * applies.
 */
using System.Collections.Generic;
using issue.filter;
using vim;
using Xunit;

namespace Viewer.Tests
{
    public class FilterPresetTests
    {
        [Fact]
        public void ANewPresetIsSavedAndFiltersTheIssuesAfterAReopen()
        {
            using (var local = new LocalProject())
            {
                // Only the roof issue is given InProgress; the duct issue is made without a
                // status, and the last assertion expects it to fail the filter.
                Marker roof = LocalProject.Issue("Leak", "roof", Marker.StatusEnum.InProgress), mep = LocalProject.Issue("Duct", "mep");
                // As the filters panel's HandleCreatePreset saves the current filter.
                var current = new FilteringPreset();
                current.Add(IssueFilterRuleType.ByStatus, new FilteringRule(new HashSet<string> { StatusCoreFilter.ConvertToId(Marker.StatusEnum.InProgress) }));
                var preset = new MarkerFilterPreset("In progress", MarkerFilterPreset.ShareEnum.PERSONAL, IssueFiltersHelper.CreateApiRulesFromLocal(current), null);
                Assert.True(Marker.api.FilterPresets.Add(new List<MarkerFilterPreset> { preset }));
                local.Close();

                local.Open();
                List<MarkerFilterPreset> all;
                Marker.api.FilterPresets.GetAllLoaded(out all);
                var saved = Assert.Single(all);
                var applied = new FilteringPreset();
                foreach (var rule in IssueFiltersHelper.CreateLocalRulesFromApi(saved.Rules))
                    applied.Add(rule.Key, rule.Value);
                var filtering = new IssuesFilteringCore();
                filtering.ApplyPreset(applied);
                // Only the marker is given, with the other parts null, and that is enough for
                // MatchFilter to judge the status.
                Assert.True(filtering.MatchFilter(new MarkerComponent(roof, null, null, null, null)));
                Assert.False(filtering.MatchFilter(new MarkerComponent(mep, null, null, null, null)));
            }
        }
    }
}
