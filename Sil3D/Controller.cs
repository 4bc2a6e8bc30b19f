/*
 * Binds Windows Forms inputs to static settings found by reflection, so each control edits one
 * value directly. A caller calls Initialize, which stores the attribute, member, panel and
 * position and then builds the controls. Controls show the value read through FieldValue, write
 * through it on change, then re-read it so the screen shows what was actually stored; a text box
 * re-reads it only when left, so that a number can be typed keystroke by keystroke.
 */
using System;
using System.Linq;
using System.Drawing;
using MelsaTor;
using System.Windows.Forms;
using System.Reflection;

namespace Sil3D
{
	public abstract class Controller
	{
		public ControllableAttribute att;
		public MemberInfo field;
		public ControllerPanel panel;
		public Point layoutPoint;

		/// <summary>
		/// Fields are assigned before SetupControls because every subclass reads att, panel and
		/// layoutPoint while building its controls.
		/// </summary>
		public void Initialize(ControllableAttribute att,MemberInfo field,ControllerPanel panel,Point layoutPoint)
		{
			this.att=att;
			this.field=field;
			this.panel=panel;
			this.layoutPoint=layoutPoint;
			SetupControls();
		}
		/// <summary>
		/// Reflection uses a null target, so only static members work. Writes convert to the
		/// member's type: (int) truncates, so 2.9 stores 2; a bool becomes true for any non-zero
		/// value; other types are set to null. Reads convert back to double, or give -1 for a
		/// member that is neither property nor field.
		/// </summary>
		protected double FieldValue
		{
			set
			{
				if(field is PropertyInfo)
				{
					PropertyInfo p=(PropertyInfo)field;
					if (p.PropertyType==typeof(double))p.SetValue(null,value,null);
					else if(p.PropertyType==typeof(float))p.SetValue(null,(float)value,null);
					else if(p.PropertyType==typeof(int))p.SetValue(null,(int)value,null);
					else if(p.PropertyType==typeof(bool)){if(value!=0)p.SetValue(null,true,null);else p.SetValue(null,false,null);}
					else p.SetValue(null,null,null);
				}
				else if(field is FieldInfo)
				{
					FieldInfo p=(FieldInfo)field;
					if(p.FieldType==typeof(double))p.SetValue(null,value);
					else if(p.FieldType==typeof(float))p.SetValue(null,(float)value);
					else if(p.FieldType==typeof(int))p.SetValue(null,(int)value);
					else if(p.FieldType==typeof(bool)){if(value!=0)p.SetValue(null,true);else p.SetValue(null,false);}
					else p.SetValue(null,null);
				}
			}
			get
			{
				if(field is PropertyInfo)
				{
					PropertyInfo p=(PropertyInfo)field;
					return Convert.ToDouble(p.GetValue(null,null));
				}
				else if(field is FieldInfo)
				{
					FieldInfo p=(FieldInfo)field;
					return Convert.ToDouble(p.GetValue(null));
				}
				else return -1;
			}
		}
		public double Height=25;
		protected abstract void SetupControls();
	}
	public class RadioButtonController:Controller
	{
		System.Windows.Forms.RadioButton radioButton=new System.Windows.Forms.RadioButton();
		protected override void SetupControls()
		{
			radioButton.Location=new System.Drawing.Point(layoutPoint.X,layoutPoint.Y);
			radioButton.Text=att.Caption;
			panel.SuspendLayout();
			panel.Controls.Add(radioButton);
			panel.ResumeLayout(false);
			// Refresh runs before the handler is attached, so showing the initial value does not
			// write it back.
			Refresh();
			radioButton.CheckedChanged+=new System.EventHandler(this.radioButton_ValueChanged);
		}
		private void Refresh()
		{
			radioButton.Checked=(FieldValue!=0);
		}
		private void radioButton_ValueChanged(object sender,System.EventArgs e)
		{
			if(radioButton.Checked)FieldValue=1;
			else FieldValue=0;
			Refresh();
		}
	}
	public class TextboxController:Controller
	{
		System.Windows.Forms.TextBox textBox=new System.Windows.Forms.TextBox();
		System.Windows.Forms.Label caption=new System.Windows.Forms.Label();
		protected override void SetupControls()
		{
			caption.Location=layoutPoint;
			caption.Width=160;
			caption.Text=att.Caption+":";
			textBox.Location=new System.Drawing.Point(layoutPoint.X+160,layoutPoint.Y);
			textBox.TextAlign=System.Windows.Forms.HorizontalAlignment.Right;
			panel.Controls.Add(caption);
			panel.Controls.Add(textBox);
			Refresh();
			textBox.TextChanged+=new System.EventHandler(this.textBox_TextChanged);
			textBox.Leave+=(s,e)=>Refresh();
		}
		private void Refresh()
		{
			textBox.Text=FieldValue+"";
		}
		private void textBox_TextChanged(object sender,System.EventArgs e)
		{
			double value;
			try
			{
				// Input is clamped, then truncated when Integral: with Min 0 and Max 10, 12.7
				// becomes 10 and 3.9 becomes 3. Unparsable text, including an empty box, beeps and
				// keeps the stored value, which Refresh puts back into the box when it is left.
				value=Convert.ToDouble(textBox.Text);
				if(value<att.Min)value=att.Min;
				if(value>att.Max)value=att.Max;
				if(att.Integral)value=(int)value;
			}
			catch
			{
				Console.Beep(1600,5);
				value=FieldValue;
			}
			FieldValue=value;
		}
	}
	public class CheckboxController:Controller
	{
		System.Windows.Forms.CheckBox checkBox=new System.Windows.Forms.CheckBox();
		System.Windows.Forms.Label caption=new System.Windows.Forms.Label();
		protected override void SetupControls()
		{
			caption.Location=layoutPoint;
			caption.Width=160;
			caption.Text=att.Caption+":";
			checkBox.Location=new System.Drawing.Point(layoutPoint.X+160,layoutPoint.Y-5);
			panel.Controls.Add(caption);
			panel.Controls.Add(checkBox);
			Refresh();
			checkBox.CheckedChanged+=new System.EventHandler(this.checkBox_CheckedChanged);
		}
		private void Refresh()
		{
			checkBox.Checked=(FieldValue!=0);
		}
		private void checkBox_CheckedChanged(object sender,System.EventArgs e)
		{
			if(checkBox.Checked)FieldValue=1;
			else FieldValue=0;
			Refresh();
		}
	}
}
