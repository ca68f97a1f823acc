/*
 * Opens one project chosen by id and moves every loaded issue from the project base point to
 * shared coordinates, using a location given on the command line. ParseArgs reads the options and
 * builds the location into pbp. Exec then loads the project list, finds the project and opens it
 * through nested callbacks, and only after that calls doReposition, which reads pbp. doReposition
 * saves each issue, flushes the marker cache once and hands off to OnFinish, which closes the
 * project and clears isRunning to end the command.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using vim;

namespace BelteRel
{
    /// <summary>
    /// Moves every loaded issue from the project base point to shared coordinates, using a location
    /// given in feet and degrees.
    /// </summary>
    class CmdRepositionIssuesFromOriginToShared : Cmd
    {
        public CmdRepositionIssuesFromOriginToShared(string name) : base(name) { }

        public override vim.HostApp.Id AsHostApp { get { return HostApp.Id.Viewer; } }

        private string argProject;
        private List<string> argPosition;
        /// <summary>
        /// Set by ParseArgs from argPosition and read for every issue in doReposition; it is null
        /// until the four values parse.
        /// </summary>
        private ProjectLocation pbp;

        public override bool ParseArgs(ParsedArgs args)
        {
            var res = true;

            foreach (var opt in args.Options)
            {
                switch (opt.Name)
                {
                    case ParsedArgs.ProjectOption:
                        if (opt.Values.Count != 1)
                            break;

                        argProject = opt.Values[0];
                        break;
                    case "--pbp_position":
                        // A count other than four values is skipped, leaving argPosition null, so
                        // ParseProjectLocation fails and parsing is rejected.
                        if (opt.Values.Count != 4)
                            break;

                        argPosition = opt.Values;
                        break;
                    // An unknown option prints the usage and fails, but the loop goes on, so later
                    // options are still read.
                    default:
                        Console.WriteLine("Arguments: --project <project id> --pbp_position <North/South> <East/West> <Elevation> <Angle>");
                        Console.WriteLine("<North/South> <East/West> <Elevation> should be in decimal feet. <Angle> should be decimal degrees.");
                        res = false;
                        break;
                }
            }

            if (res)
            {
                if (string.IsNullOrEmpty(argProject))
                {
                    Console.WriteLine("Please specify Project id for '--project' argument");
                    res = false;
                }

                // The location is parsed only when the project id is present, so a missing id
                // reports only that error.
                if (res)
                {
                    pbp = ParseProjectLocation(argPosition);

                    if (pbp == null)
                    {
                        Console.WriteLine("Invalid Project Base Point coordinates data");
                        Console.WriteLine("<North/South> <East/West> <Elevation> should be in decimal feet. <Angle> should be decimal degrees.");
                        res = false;
                    }
                }
            }

            // Every failure above ends here and sets the BadFormat exit code.
            if (!res)
                Environment.ExitCode = (int)ExitCode.BadFormat;

            return res;
        }

        public override void Exec()
        {

            isRunning = true;

            // An early exit only clears isRunning; OnFinish runs only after doReposition.
            fillProjects(delegate ()
            {
                var prj = findProject(argProject);
                if (prj == null)
                {
                    isRunning = false;
                    return;
                }

                projectOpen(prj, delegate ()
                {
                    if (project == null)
                    {
                        isRunning = false;
                        return;
                    }

                    doReposition();
                });
            });
        }

        void doReposition ()
        {
            List<Marker> all;

            Marker.api.GetAllLoaded(out all);

            Console.WriteLine("{0} issues to be processed. This may take a while...", all.Count);

            // Each issue is moved and saved on its own with Change; the cache is flushed once
            // after the loop.
            foreach (var xx in all)
            {
                xx.RepositionFromPBPToShared(pbp);
                Marker.api.Change(xx, SMarkerOperation.Src.Regular);
            }

            Marker.api.FlushCache();

            OnFinish(ResultInfo.Ok);
        }

        void OnFinish(ResultInfo result)
        {
            if (!result.IsOk)
            {
                Log.Write(result.ToString());

                Console.WriteLine("Export error: {0}", result.ToString());

                Environment.ExitCode = (int)ExitCode.Error;
            }
            else
                Console.WriteLine("Done!");

            // The project is closed on both outcomes, and clearing isRunning ends the command.
            projectClose();
            isRunning = false;
        }

        /// <summary>
        /// Returns null on missing or unparsable values. Double.TryParse uses the current culture,
        /// so the decimal separator depends on the locale.
        /// </summary>
        static ProjectLocation ParseProjectLocation(List<string> plCoords)
        {
            // Fewer than four values gives null; any values past the fourth are ignored.
            if (plCoords == null || plCoords.Count < 4)
                return null;
            // Values are read in the order northing, easting, elevation, angle; for 100 200 10 30
            // the location gets easting 200, northing 100, angle 2π − π/6 = 11π/6 and elevation
            // 10.
            if (!Double.TryParse(plCoords[0], out var northing))
                return null;
            if (!Double.TryParse(plCoords[1], out var easting))
                return null;
            if (!Double.TryParse(plCoords[2], out var elevation))
                return null;
            if (!Double.TryParse(plCoords[3], out var angleDeg))
                return null;

            // The order is northing then easting in the input, but easting first in the
            // constructor. The angle is turned into a clockwise angle in radians: 90 degrees gives
            // 2π − π/2 = 3π/2.
            return new ProjectLocation(easting, northing, 2 * Math.PI - angleDeg * Math.PI / 180, elevation);
        }
    }
}
