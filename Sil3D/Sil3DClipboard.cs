/*
 * A static clipboard for parts, component instances and silhouettes. Copy stores clones taken at
 * copy time, including one private clone of each selected component's whole subtree, with its
 * references rewired to point at each other. Paste clones the parts again into the editing
 * component and adds new component references. The stored subtree clone is used only when the
 * original component is missing from the window's list. Every pasted part gets a new ID, and
 * targetId values are remapped through an old-to-new table. Silhouette copy and paste work only
 * when exactly one part and no component instance is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaTor;
using System.Windows.Forms;

namespace Sil3D
{
    static public class Sil3DClipboard
    {
        static public List<SilhouetteInstance> silhouetteInstances = new List<SilhouetteInstance>();
        static public List<ComponentInstanceCopy> componentInstances = new List<ComponentInstanceCopy>();
        static public List<Part> parts = new List<Part>();

        static public void CopyCurrentlySelectedParts()
        {
            parts.Clear();
            foreach (Part part in Program.window.SelectedParts)
                parts.Add(part.GenerateClone());

            componentInstances.Clear();
            Dictionary<Component, Component> componentClones = new Dictionary<Component, Component>();
            // ToUniqueList ensures that a component reachable through several selected instances
            // or references gets only one clone.
            foreach (Component component in Program.window.SelectedComponentInstances.SelectMany(c => c.Component.ChildrenPlusSelf()).ToUniqueList())
                componentClones[component] = component.GenerateClone();
            // The clones' references are pointed from the originals to the matching clones. Every
            // child has an entry, because ChildrenPlusSelf listed it.
            foreach (Component component in componentClones.Values)
                foreach (ComponentReference componentReference in component.componentReferences)
                    componentReference.Component = componentClones[componentReference.Component];
            foreach (ComponentInstance componentInstance in Program.window.SelectedComponentInstances)
            {
                ComponentInstanceCopy componentInstanceCopy = new ComponentInstanceCopy();
                // Both the original component and its clone are kept. Paste prefers the original
                // while it still exists.
                componentInstanceCopy.component = componentInstance.Component;
                componentInstanceCopy.offsetFromParentComponent = componentInstance.componentReference.transformation;
                componentInstanceCopy.componentClone = componentClones[componentInstance.Component];
                componentInstances.Add(componentInstanceCopy);
            }
        }

        static public void PasteParts()
        {
            Dictionary<int, int> oldIds = new Dictionary<int, int>();
            List<Part> newParts = new List<Part>();

            foreach (Part part in parts)
            {
                // The stored part is cloned again, so each paste adds distinct part objects.
                Part newPart = part.GenerateClone();
                Program.window.EditingComponentInstance.Component.parts.Add(newPart);
                newParts.Add(newPart);

                // SetPartID assigns a fresh ID, and the old ID is recorded so targetId links can
                // be remapped later.
                int oldID = newPart.ID;
                Program.window.SetPartID(newPart);
                oldIds[oldID] = newPart.ID;
            }
            List<ComponentReference> generatedComponentReferences = new List<ComponentReference>();

            foreach (ComponentInstanceCopy componentInstanceCopy in componentInstances)
            {
                ComponentReference newComponentReference = new ComponentReference();
                newComponentReference.Component = componentInstanceCopy.component;
                newComponentReference.transformation = componentInstanceCopy.offsetFromParentComponent;
                Program.window.EditingComponentInstance.Component.componentReferences.Add(newComponentReference);
                generatedComponentReferences.Add(newComponentReference);
                // If the original component has been removed since the copy, the stored clone and
                // all its descendants are added to the window. Their parts get new IDs.
                if (!Program.window.Components.Contains(newComponentReference.Component))
                {
                    Component clone = componentInstanceCopy.componentClone;
                    foreach (Component comp in componentInstanceCopy.componentClone.ChildrenPlusSelf())
                        if (!Program.window.Components.Contains(comp))
                            Program.window.Components.Add(comp);
                    
                    newComponentReference.Component = clone;
                    foreach (Component component in clone.ChildrenPlusSelf())
                        foreach (Part part in component.parts)
                        {
                            int oldID = part.ID;
                            Program.window.SetPartID(part);
                            oldIds[oldID] = part.ID;
                            newParts.Add(part);
                        }
                }
            }

            // Only targets that were pasted too are remapped. For example, if parts 3 and 5 are
            // pasted, 5 targets 3, and 3 becomes 12, then 5's targetId becomes 12. Other targets
            // keep their old value.
            foreach (Part part in newParts)
                if (oldIds.ContainsKey(part.targetId))
                    part.targetId = oldIds[part.targetId];

            // Parts are built only after every ID and targetId has been settled.
            foreach (Part part in newParts)
                Program.window.ConstructPart(part);

            Program.window.SelectedParts.Clear();
            Program.window.SelectedComponentInstances.Clear();
            // Only parts added directly to the editing component are selected. Parts inside an
            // inserted clone subtree are not.
            Program.window.SelectedParts.AddRange(newParts.Where(p => Program.window.EditingComponentInstance.Component.parts.Contains(p)));
            // The new instances are found by matching the generated references among the instances
            // under the editing instance.
            Program.window.SelectedComponentInstances.AddRange(Program.window.worldInstance.GenerateComponentInstances().Where(c => generatedComponentReferences.Contains(c.componentReference) && c.HasAncestor(Program.window.EditingComponentInstance)));
            Program.window.UpdateSelectedParts();
            Program.window.InvalidateAll();
        }

        /// <summary>
        /// The silhouette instances themselves are stored. Their splines are copied only at paste
        /// time, so the paste reflects their state then.
        /// </summary>
        static public void CopyCurrentlySelectedSilhouette(int view)
        {
            silhouetteInstances.Clear();
            if (Program.window.SelectedParts.Count == 1 && Program.window.SelectedComponentInstances.Count == 0)
            {
                Sil3DEditorPanel editor = Program.window.editors[view];
                List<SilhouetteInstance> silhouettes = Program.window.GenerateSilhouettesInView(editor.ProjectionMatrix);
                foreach (SilhouetteInstance silhouette in silhouettes)
                    if (silhouette.selected && silhouette.editable)
                        silhouetteInstances.Add(silhouette);
            }
            else
                MessageBox.Show("To copy a silhouette, you must select exactly one part.", "Error");
        }

        static public void PasteSilhouette(int view)
        {
            if (Program.window.SelectedParts.Count == 1 && Program.window.SelectedComponentInstances.Count == 0)
            {
                Sil3DEditorPanel editor = Program.window.editors[view];
                Part part = Program.window.SelectedParts[0];

                foreach (SilhouetteInstance silhouetteInstance in silhouetteInstances)
                {
                    Silhouette silhouette = new Silhouette();
                    // Pasted silhouettes take the projection of the target view, so a silhouette
                    // can be pasted into a different view.
                    silhouette.projection = editor.ProjectionMatrix;
                    silhouette.spline = new Spline(silhouetteInstance.spline);

                    silhouette.part = part;
                    silhouette.part.ReceiveSilhouette(silhouette);
                }
                // The part is rebuilt once, after all silhouettes have been added.
                Program.window.ConstructPart(part);
                Program.window.InvalidateAll();
            }
            else
                MessageBox.Show("To paste a silhouette, you must select exactly one part.", "Error");
        }

        /// <summary>
        /// Records one copied instance: its original component, the subtree clone kept as a
        /// fallback, and its transformation relative to the parent.
        /// </summary>
        public class ComponentInstanceCopy
        {
            public Component component;
            public Component componentClone;
            public Matrix4x4 offsetFromParentComponent;
        }
    }
}
