using System.Collections.Generic;
using vim;
using Xunit;

namespace ShareGUI.Tests
{
    /// <summary>
    /// The export flow hands the options chosen in the export and night pages to the CAD's
    /// rpcExport inside ExportArgs; every option must come out as it went in, next to the fields
    /// other programs set (origin).
    /// </summary>
    public class ExportOptionsTests
    {
        [Fact]
        public void TheOptionsOfTheExportPages_ReachTheCad()
        {
            var options = new ExportParams
            {
                model3d = true,
                views = true,
                int_sheets = new List<int> { 7, 42 },
                overwrite_materials = true,
                units = 3,
                origin_position = new Vector3d(1.5, -2, 3),
                origin_angle = 90,
                night_license = ExportParams.LicenseType.BIM360,
                night_sync_with_central = true,
                show_do_import = true,
                night_worksets = new List<ExportWorkset> { new ExportWorkset { uuid = "ws-1", name = "Shell", open = true } },
            };
            options.SetExportFlag(ExportParams.ExportFlags.FLAGS_DEFAULT_MODELMATRIX, true);
            options.updateProductInfo(true);

            var back = ExportArgs.Deserialize(ExportArgs.SerializeToBytes(new ExportArgs { export_params = options })).export_params;

            Assert.Equal(new[] { 7, 42 }, back.int_sheets);
            Assert.True(back.overwrite_materials && back.night_sync_with_central && back.show_do_import && back.night && back.model3d);
            Assert.Equal(3, back.units);
            Assert.Equal(-2, back.origin_position.y);
            Assert.Equal(90, back.origin_angle);
            Assert.Equal(ExportParams.LicenseType.BIM360, back.night_license);
            Assert.True(back.HasExportFlag(ExportParams.ExportFlags.FLAGS_DEFAULT_MODELMATRIX));
            Assert.Equal(options.product_version, back.product_version);
            Assert.True(back.night_worksets[0].open);
            Assert.Equal("Shell", back.night_worksets[0].name);
        }
    }
}
