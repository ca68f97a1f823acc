/*
 * Exports the scene's lights once per run. For each light it adds a property component, a light
 * component, a mesh model shared by lights whose components get the same Id, and a positioned
 * instance under a "Lights" group. The group is created under the scene root. ResetLightExported
 * must be called before lights can be exported again.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using vimexp;



namespace Evvirel
{
    class Lights
    {
        public Lights()
        {
        }

        /// <summary>
        /// Set at the start of AddLights, so a later call does nothing until ResetLightExported
        /// clears it, even if the first call failed.
        /// </summary>
        private static bool lights_exported = false;

        internal static void ResetLightExported() { lights_exported = false; }

        public static void AddLights(State st)
        {
            if (lights_exported) return;
            lights_exported = true;
            // Maps a light component Id to the first light component that has it, whose tmpModId
            // holds the shared model's Id.
            Dictionary<vimexp.Guid, Light_Component> comp_to_mod = new Dictionary<vimexp.Guid, Light_Component>();
            using ( new ralveto.Utils.LogStopwatch("Export of lights", null) ) { 
                try
                {
                    InwLightsColl nwLights = ComApiBridge.State.SceneLights();

                    PosComponent lightsPos = null;
                    vimexp.Guid modelId = vimexp.Guid.Empty;

                    foreach( Autodesk.Navisworks.Api.Interop.ComApi.InwOaCommonLight nwLight in nwLights)
                    {
                        //
                        // The properties
                        //
                        if( lightsPos == null)
                        {
                            PropComponent lightsProp = new PropComponent("Lights", ref st);
                            vimexpProject.m_current_scene.Add(lightsProp);

                            lightsPos = new PosComponent(vimexpProject.m_current_scene.sceneRootPos, null, lightsProp);
                            vimexpProject.m_current_scene.Add(lightsPos);
                        }

                        PropComponent lightProp = new PropComponent( nwLight, ref st);
                        vimexpProject.m_current_scene.Add(lightProp);

                        //
                        // The light geometry
                        //
                        Light_Component lightComp = new Light_Component(nwLight, lightProp.Id);
                        // By this point the light's property component has already been added to
                        // the scene.
                        if( lightComp.position == null)
                        {
                            Log.WriteOnce("Ignore light without pos");
                            continue;
                        }

                        Light_Component similarLightComp;
                        // Only the first light with a given component Id gets a light component
                        // and a mesh model. Two lights whose components share an Id produce one
                        // model and two positioned instances.
                        if ( comp_to_mod.TryGetValue(lightComp.Id, out similarLightComp) == false)
                        {
                            MeshObjectDesc lightModel = new MeshObjectDesc(vimexp.Guid.Empty, vimexp.Guid.Empty, lightProp.Id, lightProp.m_ObjectType);
                            lightModel.data.components.Add(lightComp.Id);

                            vimexpProject.m_current_scene.Add(lightComp);
                            vimexpProject.m_current_scene.Add(lightModel);

                            // Records the model Id on the component so later lights with the same
                            // Id can find it through comp_to_mod.
                            lightComp.tmpModId = modelId = lightModel.Id;
                            comp_to_mod.Add(lightComp.Id, lightComp);
                        } else
                        {
                            modelId = similarLightComp.tmpModId;
                        }

                        //
                        // Finally the instanced light geometry
                        //
                        lightComp.position.SetParent(lightsPos);
                        // Links the instance to the shared or new model; SetParent on the line
                        // above places it under the "Lights" group.
                        lightComp.position.data_model_id = modelId;
                        vimexpProject.m_current_scene.Add(lightComp.position);
                        // Each placed light extends the scene's bounding box by its position.
                        vimexpProject.m_current_scene.AddBBoxPoint(null, lightComp.position);
                    }
                }
                catch (Exception ex)
                {
                    // A failure ends the loop, and lights added before it stay in the scene.
                    Log.WriteError("exporting light", ex);
                }
            }
        }



    }
}
