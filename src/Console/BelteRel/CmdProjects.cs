/*
 * Prints the available projects, dropping cloud projects that are suspended or archived, with one
 * numbered line per project sorted by title. Exec loads the shared projects list and prints it
 * from the fillProjects callback before clearing isRunning.
 */
using static amazon.lib.RevisionControl;
using System;


namespace BelteRel
{
    class CmdProjects : Cmd
    {
        /// <summary>
        /// The command takes no options. Only the first unexpected option is named before
        /// UnknownOption is set.
        /// </summary>
        public override bool ParseArgs(ParsedArgs args)
        {
            if (args.Options.Count > 0)
            {
                System.Console.WriteLine("Unknown option: {0}", args.Options[0].Name);

                System.Environment.ExitCode = (int)ExitCode.UnknownOption;

                return false;
            }

            return true;
        }

        public override void Exec()
        {
            isRunning = true;

            fillProjects(delegate ()
            {
                showResult();
                isRunning = false;
            });
        }

        void showResult()
        {
            int count = projects.Count;

            // Removal is in place on the shared projects list. After RemoveAt, the index steps
            // back and count shrinks so the shifted element is still examined: removing index 2 of
            // 5 rechecks index 2 with count 4.
            for (int i = 0; i < count; i++)
            {
                ProjectItem prj = projects[i];

                if (prj.IsCloud)
                {
                    if (prj.CloudSuspended || prj.CloudArchived)
                    {
                        projects.RemoveAt(i);
                        i--;
                        count--;
                    }
                }
            }

            if (count == 0)
            {
                Console.WriteLine("Projects not found");
                return;
            }

            Console.WriteLine("N\tId\tFolder\t\t\t\tTitle");

            // String.Compare orders titles by the current culture's rules.
            projects.Sort(delegate (ProjectItem a, ProjectItem b)
            {
                return String.Compare(a.Title, b.Title);
            });

            int id = 1;

            foreach (ProjectItem item in projects)
            {
                Console.Write("{0}\t{1}\t{2}", id++, item.Reference.BucketName, item.Reference.FolderName);

                // Pads the folder column to 32 characters. A 10-character folder gets 22 spaces, a
                // null folder gets 32, and a folder of 32 or more characters gets none.
                int cou = (item.Reference.FolderName == null)?0: item.Reference.FolderName.Length;
                 
                while (cou++ < 32)
                    Console.Write(' ');

                Console.WriteLine("'"+item.Title + "'");
            }
        }

        public CmdProjects(string name) : base(name) { }
    }
}
