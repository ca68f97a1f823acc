/*
 * Copies the model's phases into the export scene when a model and vimexpProject.m_scene both
 * exist and the model is connected. Each phase's number and name become a PhaseDesc inside one
 * vPhases object, which is added to the scene once.
 */
using TSM = Tekla.Structures.Model;
using vim.Vimexp2;
using vimexp;


namespace Evvirel
{
    class Phases
    {
        public static void ExportPhases(TSM.Model model)
        {

            if (model != null && vimexpProject.m_scene != null)
            {
                var model_phases = model.GetPhases();
                if (model.GetConnectionStatus())
                {
                    var phases = new vPhases();
                    
                    foreach (TSM.Phase phase in model_phases)
                    {
                        phases.m_phases.Add(new PhaseDesc() {id = phase.PhaseNumber, name = phase.PhaseName
                        });
                    }
                    
                    vimexpProject.m_scene.Add(phases);
                }
            }
        }
    }
}
