/*
 * Tracks which Revit document is being exported as a stack of nested documents, and routes output
 * to one Scene per scene id of a vimexp.Project. Init must run first: it resets the shared static
 * state, creates the scene map and pushes the root document. During traversal, each successful
 * push is matched by a pop, which makes the enclosing document's scene current again. The
 * hierarchy variants also keep TransformStack and a stack of project property components in step.
 * Close then closes every scene and clears the state.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Evvirel
{
    public class DocStack
    {
        /// <summary>
        /// The bottom entry is the root document pushed by Init, and PopDocument never removes it.
        /// </summary>
        static Stack<DocNode> m_docstack = new Stack<DocNode> { };
        /// <summary>
        /// Holds one Scene per scene id, shared by every document that maps to that id. It is null
        /// before Init and after Close, which lets Close detect that there is nothing to close.
        /// </summary>
        static Dictionary<String, Scene> m_scenes;
        static vimexp.Project m_vib_project;

        // This stack is used in order to group exports by doc#viewid 
        static Stack<Evvirel.PropComponent> m_ProjectProps = new Stack<Evvirel.PropComponent>{ };

        /// <summary>
        /// A value type, so pushing Peek() again stores a separate copy of the same document and
        /// tree node.
        /// </summary>
        struct DocNode
        {
            public Autodesk.Revit.DB.Document doc;
            public vim.VimedTreeNode node;                       // vimed document tree of the doc
        }

        /// <summary>
        /// The scene map must exist before PushDocument runs, because PushDocument looks scenes up
        /// in it. The root document is pushed with a null transform.
        /// </summary>
        public static void Init(vimexp.Project project, Autodesk.Revit.DB.Document doc, vim.ExportArgs export_args, ElementId viewId)
        {
            m_docstack.Clear();
            TransformStack.Init();
            ROOMS.Clear(doc,viewId);

            m_vib_project = project;
            m_ProjectProps.Clear();
            m_scenes = new Dictionary<string, Scene>();

            PushDocument(doc, null);
        }

        public static ResultInfo Close(bool cancel = false)
        {
            // Starts as a failure, and any scene whose Close reports OK turns it into success.
            var result = new ResultInfo(Result.Fail);
            if (m_scenes == null)
                return result;

            var addObj = false;
            Log.Write("closing {0} scenes", m_scenes.Count);
            foreach (var entry in m_scenes)
            {
                try
                {
                    // Once cancelling, whether from the argument or after an exception, non-empty
                    // scenes no longer count toward addObj.
                    if (!cancel)
                        addObj |= !entry.Value.IsEmpty;

                    if (entry.Value.Close(m_vib_project, cancel).IsOk)
                        result = ResultInfo.Ok;
                }
                catch (Exception e)
                {
                    Log.WriteError("DocStack.Close", e);
                    // An exception in one scene switches the remaining scenes to cancel mode. A
                    // later scene that closes OK can still overwrite this result with success.
                    result = new ResultInfo(Result.OutOfMemory, e.Message);
                    cancel = true;
                }
            }

            // Dropping these references and forcing a collection releases the exported data. A
            // second call to Close then returns Fail at the null check.
            m_scenes = null;
            m_vib_project = null;
            m_current_scene = null;
            m_ProjectProps.Clear();
            GC.Collect();

            // Success requires at least one non-empty scene seen before cancelling. With cancel
            // passed as true, addObj stays false and the result is always Fail, and this also
            // replaces an OutOfMemory result.
            if (!addObj)
                result = new ResultInfo(Result.Fail);

            return result;
        }

        /// <summary>
        /// Stack.Peek throws InvalidOperationException when the stack is empty, for example before
        /// Init.
        /// </summary>
        public static Document GetCurrent() { return m_docstack.Peek().doc; }

        static Scene m_current_scene = null;
        internal static Scene CurrentScene
        {
            get { return m_current_scene; }
        }

        // By starting with a null transform, this mode only allows Revit document which are top objects
        // with no transformation
        public static bool PushDocument(Document doc, Transform trans)
        {
            // Duplicated Documents not supported
            // (ex. Revit working set issue with meeting room furnitures)
            // The top entry is pushed again, so the matching pop removes only that copy.
            if (m_docstack.Count > 0 && m_docstack.Peek().doc == doc)
            {
                m_docstack.Push(m_docstack.Peek());
                return true;
            }

            // Returns false without pushing anything when the scene is missing, invisible or
            // already exported through another instance, so callers must pop only after a true
            // result.
            var guid = Utils.GetDocId(doc);
            var sceneId = Utils.GetDocSceneId(guid);
            var docTransform = Utils.fromTransform(trans);
            var scene = m_vib_project.FindScene(sceneId, docTransform, false);
            if (scene == null)
            {
                Log.Write("Warning: Scene {0} not found in the VIB Project", sceneId);
                Log.PushIndent(2);
                return false;
            }
            if (scene.node.invisible)
            {
                Log.Write("OnDocument : Skip invisble '{0}' ({1})", guid, sceneId);
                return false;
            }

            Scene scene_obj = null;
            var create_scene = !m_scenes.TryGetValue(scene.sceneId, out scene_obj);

            // A scene with refScene set whose existing Scene object already holds mesh objects was
            // exported through another instance, and exporting it again would duplicate those
            // objects.
            var hasImportedObj = scene.refScene != null && scene_obj != null && scene_obj.stats.meshobj > 0;
            if (hasImportedObj)
            {
                Log.Write("OnDocument : Skip '{0}' ({1}). another scene instance already exported", guid, sceneId);
                return false;
            }
            else
                Log.Write("OnDocument '{0}' ({1}) {{", guid, sceneId);
            Log.PushIndent(2);

            var node = new DocNode { doc = doc, node = scene.node };
            m_docstack.Push(node);

            // A scene id seen for the first time gets a new Scene registered in m_scenes, and
            // later documents with that id reuse it.
            if (create_scene)
            {
                m_current_scene = new Scene(scene, doc);
                m_scenes.Add(scene.sceneId, m_current_scene);
            }
            else
                m_current_scene = scene_obj;

            // Baseline for the count that PopDocument logs. Example: if meshobj is 10 here and 25
            // at the pop, "15 objs added" is logged.
            m_current_scene.stats_prev_objs = (int)m_current_scene.stats.meshobj;

            return true;
        }

        public static Document PopDocument()
        {
            Document d = null;
            // The root entry is only peeked, never popped, so the stack always keeps at least one
            // document.
            if (m_docstack.Count > 1)
                d = m_docstack.Pop().doc;
            else
                d = m_docstack.Peek().doc;

            // Computed before switching scenes, from the scene this document was writing into.
            var count = (int)m_current_scene.stats.meshobj - m_current_scene.stats_prev_objs;

            // The current scene becomes that of the document now on top. The dictionary indexer
            // throws KeyNotFoundException if that id was never registered.
            m_current_scene = m_scenes[Utils.GetDocSceneId(m_docstack.Peek().doc)];

            Log.PopIndent();
            Log.Write("}} {0} objs added", count);

            return d;
        }

        /// <summary>
        /// Pushes a document entry, a transform and a project property component together.
        /// Pop_WithHierarchyCreating removes all three, so it should only follow a true result.
        /// </summary>
        public static bool Push_WithHierarchyCreating(Document doc, Transform trans)
        {
            if (!PushDocument(doc, trans))
                return false;

            PropComponent projectProp = null;
            // The first document for a scene builds the scene's root: an identity transform tagged
            // "doc", linked through data_prop_id to a property component for the document. Both
            // are stored on the scene so that later documents can reuse them.
            if (CurrentScene.IsEmpty)
            {
                // Create the root of this scene
                var pos = TransformStack.PushTransform(Transform.Identity, "doc");
                projectProp = PropComponent.Create(doc);
                CurrentScene.Add(projectProp);
                pos.data_prop_id = projectProp.Id;
                CurrentScene.Add(pos, null);

                CurrentScene.rootPos = pos;
                CurrentScene.rootProp = projectProp;
            }
            else
            {
                // Documents can share the same scene
                projectProp = CurrentScene.rootProp;

                // A floor plan may move the scene. So, the transform has to be restored
                TransformStack.PushIdentityPosComp(CurrentScene.rootPos);
            }
            // Get_ProjectProps returns this component until the matching pop.
            m_ProjectProps.Push(projectProp);
            return true;
        }

        public static void Pop_WithHierarchyCreating()
        {
            // Note: position data is refferenced by the objects on the layer. So, they can't be deleted or
            // shared.
            var doc = PopDocument();

            // Guarded so that popping with no property component pushed does not throw.
            if (m_ProjectProps.Count > 0)
                m_ProjectProps.Pop();
            TransformStack.PopTransform();
        }

        /// <summary>
        /// Returns the property component of the innermost hierarchy push, or null when none is
        /// active.
        /// </summary>
        public static Evvirel.PropComponent Get_ProjectProps()
        {
            if (m_ProjectProps.Count > 0)
                return m_ProjectProps.Peek();
            return null;
        }
    }
}
