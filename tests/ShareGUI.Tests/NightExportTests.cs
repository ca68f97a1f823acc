using System;
using System.Collections.Generic;
using System.Linq;
using BribeRo;
using DorviLin;
using ralveto.db;
using vim;
using Xunit;

namespace ShareGUI.Tests
{
    /// <summary>
    /// Scheduled night exports (rpcRequestImportShedule's ImportSheduler): a CAD model of a local
    /// project scheduled an hour ago, since the last run, is due; its CAD is started through the
    /// service (here none is installed, so the run ends in the history as not found) and the
    /// scheduler ends with the next run time for the service.
    /// </summary>
    public class NightExportTests : Jobs
    {
        [Fact]
        public void ADueTask_IsRunAndKeptInTheHistory_ThenTheNextRunTimeIsAnswered()
        {
            DateTime due = DateTime.Now.AddHours(-1);
            using (var prj = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath("Tower")))
            {
                Assert.NotNull(prj.initProjectV4("Tower"));
                prj.Prj4_selectViewerRevision();
                Assert.True(prj.CreateRevisionBranch(ProjectBranchType.import, true, false));
                int import = prj.currentProjectRev.id;
                prj.Prj4_AddCad(new List<string> { "Models", "tower.rvt" }, "Tower model");
                Assert.True(prj.MoveImportToViewer(new MoveImportToViewerArgs { import_revision_id = import }).IsOk);
                prj.Prj4_selectViewerRevision();
                var cad = prj.Prj4_GetCads().Single();
                Assert.True(cad.ImportLocalUpdate(new ImportLocalLocation
                {
                    cad_id = "NoSuchCad",
                    cad_file_path = "/models/tower.rvt",
                    days_of_week = 128 | (1 << (int)due.DayOfWeek),
                    time_of_day = due.TimeOfDay.Ticks,
                }, true));
            }
            // The last run was two hours ago.
            using (var db = new ralveto.WorkingFolderDB())
                db.try_transaction_commit(dbc => { dbc.Insert(new Import { type = (ImportRecordType)1, date = DateTime.Now.AddHours(-2) }); return amazon.lib.ResultInfo.Ok; });

            byte[] answer = null;
            bool ended = false;
            var sheduler = new AppShareGUIMaster.ImportSheduler(Gui, data => { answer = data; ended = true; });
            sheduler.Begin(false);
            Jobs.Pump(() => ended);

            var wakeup = new DateTime((long)MsgArg.Deserialize(answer).asUInt64.val);
            Assert.Equal(due.Date.AddDays(7) + due.TimeOfDay, wakeup);
            using (var db = new ralveto.WorkingFolderDB())
                db.try_transaction_rollback(dbc =>
                {
                    var history = dbc.Table<Import>().Where(r => (int)r.type == 2).ToList();
                    Assert.Single(history);
                    Assert.Equal("Tower", history[0].project_title);
                    Assert.Equal("/models/tower.rvt", history[0].cad_file_path);
                    Assert.Equal((int)amazon.lib.Result.NotFound, history[0].result);
                    Assert.Contains("NoSuchCad", history[0].result_info);
                    return amazon.lib.ResultInfo.Ok;
                });
            Assert.True(sheduler.ImportMarkerDate() > due);
        }
    }
}
