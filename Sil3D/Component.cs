/*
 * A component owns a list of parts and references to child components, and so forms a hierarchy.
 * GenerateClone clones the parts, but its new references still point at the same child components.
 * ChildrenPlusSelf walks the hierarchy depth first and puts the component itself first.
 */
using System.Collections.Generic;
using MelsaTor;

namespace Sil3D
{
    public class Component
    {
        public string name = "";
        public int ID = -1;
        public List<Part> parts = new List<Part>();
        public List<ComponentReference> componentReferences = new List<ComponentReference>();

        public Component() { }

        public Component GenerateClone()
        {
            Component newComponent = new Component();
            // The clone keeps ID at -1 and gets the name with " clone" appended.
            newComponent.name = this.name + " clone";
            foreach (ComponentReference componentReference in this.componentReferences)
            {
                ComponentReference newComponentReference = new ComponentReference();
                // The child component is shared, not cloned, and hidden is reset to false. Callers
                // that need an independent subtree, such as the clipboard, rewire these references
                // afterwards.
                newComponentReference.Component = componentReference.Component;
                newComponentReference.hidden = false;
                newComponentReference.transformation = componentReference.transformation;
                newComponent.componentReferences.Add(newComponentReference);
            }
            foreach (Part part in this.parts)
                newComponent.parts.Add(part.GenerateClone());
            return newComponent;
        }

        public List<Component> ChildrenPlusSelf()
        {
            List<Component> result = new List<Component>();
            result.Add(this);
            // A component reached through two references appears twice in the result, so callers
            // deduplicate when they need unique entries.
            foreach (ComponentReference componentReference in this.componentReferences)
                result.AddRange(componentReference.Component.ChildrenPlusSelf());
            return result;
        }
    }
}
