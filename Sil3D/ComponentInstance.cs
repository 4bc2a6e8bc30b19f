/*
 * One placement of a component in a nested assembly, identified by its parent chain and placing
 * reference. Expansion flattens unhidden references recursively, and each instance composes its
 * transformation from its parents. Part instances built from that list take hidden, selected and
 * editable state from the main window.
 */
using System.Collections.Generic;
using System.Linq;
using MelsaTor;

namespace Sil3D
{
	public class ComponentInstance
	{
		public Component Component;
		// For editing:
		public ComponentInstance parent;
		public ComponentReference componentReference;
		/// <summary>
		/// This is recomputed on every access: the root is identity, and a grandchild gets the
		/// child's reference transform times its own.
		/// </summary>
		public Matrix4x4 transformation
		{
			get
			{
				if(parent==null)return Matrix4x4.IDENTITY;
				return parent.transformation*componentReference.transformation;
			}
		}
		/// <summary>
		/// Post-order: subtrees come before their parent, so the caller is last; a hidden reference
		/// drops its whole subtree.
		/// </summary>
		public List<ComponentInstance> GenerateComponentInstances()
		{
			List<ComponentInstance> cis=new List<ComponentInstance>();
			foreach(var cr in Component.componentReferences)
			{
				if(cr.hidden)continue;
				ComponentInstance newComponentInstance=new ComponentInstance();
				newComponentInstance.Component=cr.Component;
				newComponentInstance.parent=this;
				newComponentInstance.componentReference=cr;
				cis.AddRange(newComponentInstance.GenerateComponentInstances());
			}
			cis.Add(this);
			return cis;
		}
		public bool HasAncestor(ComponentInstance c)
		{
			// The loop begins at this instance, so an instance counts as its own ancestor.
			for(ComponentInstance ancestor=this;ancestor!=null;ancestor=ancestor.parent)
			{
				if(ancestor==c)return true;
			}
			return false;
		}

		// A part instance is a combination of a part with a component instance
		// i.e. a part within the context of the editting of a component instance
		public List<PartInstance> GeneratePartInstances()
		{
			Timing.StartTimer("Generating part instances");
			List<PartInstance> parts=new List<PartInstance>();
			foreach(ComponentInstance subcomponent in GenerateComponentInstances())
			{
				foreach(Part part in subcomponent.Component.parts)
				{
					if(!Program.window.hiddenParts.Any((h)=>h.a==subcomponent&&h.b==part))
					{
						PartInstance partInstance=new PartInstance();
						partInstance.part=part;
						partInstance.componentInstance=subcomponent;
						partInstance.Transformation=subcomponent.transformation;
						// A part is selected if it was picked in the edited instance, or if its
						// instance lies under both a selected instance and the edited one.
						partInstance.selected=
							(Program.window.EditingComponentInstance==subcomponent&&Program.window.SelectedParts.Contains(part))||
							(Program.window.SelectedComponentInstances.Any((sc)=>subcomponent.HasAncestor(sc))
								&&subcomponent.HasAncestor(Program.window.EditingComponentInstance));
						partInstance.editable=Program.window.EditingComponentInstance==subcomponent;
						partInstance.selectable=subcomponent.HasAncestor(Program.window.EditingComponentInstance);
						parts.Add(partInstance);
					}
				}
			}
			Timing.StopTimer("Generating part instances");
			return parts;
		}
		public override string ToString()
		{
			return Component.name;
		}
		/// <summary>
		/// Equality compares component, reference object and parents recursively, so separately
		/// built instances of one placement compare equal.
		/// </summary>
		public static bool operator == (ComponentInstance a,ComponentInstance b)
		{
			return (object)a==null&&(object)b==null||
				!((object)a==null||(object)b==null)&&
				a.Component==b.Component&&
				a.componentReference==b.componentReference&&
				a.parent==b.parent;
		}
		public static bool operator != (ComponentInstance a,ComponentInstance b)
		{
			return ((object)a!=null||(object)b!=null)&&((object)a==null||(object)b==null||!(a==b));
		}
	}
}
