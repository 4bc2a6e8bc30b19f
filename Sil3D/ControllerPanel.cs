/*
 * The panel the Controllers add their inputs to. AddControllers makes one Controller for each
 * static field or property of a type that carries [Controllable], by its ControllerType, stacked
 * downwards by each Controller's Height. Types with no Controller class (Slider, Button) get none.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Sil3D
{
	public class ControllerPanel : Panel
	{
		public void AddControllers(Type type)
		{
			double y = 5;
			foreach (MemberInfo member in type.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
			{
				ControllableAttribute att = (ControllableAttribute)Attribute.GetCustomAttribute(member, typeof(ControllableAttribute));
				if (att == null)
					continue;
				Controller controller;
				if (att.Type == ControllableAttribute.ControllerType.Textbox)
					controller = new TextboxController();
				else if (att.Type == ControllableAttribute.ControllerType.Checkbox)
					controller = new CheckboxController();
				else if (att.Type == ControllableAttribute.ControllerType.RadioButton)
					controller = new RadioButtonController();
				else
					continue;
				controller.Initialize(att, member, this, new Point(5, (int)y));
				y += controller.Height;
			}
		}
	}
}
