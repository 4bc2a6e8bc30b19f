/*
 * The main window: the front, side and top editors, each with its own InputHandler, the 3D view
 * (renderBox) with the zoom tool's InputHandler, one radio button per tool, the menu and the
 * message box that shows Logging's messages. It holds the model: the components (the world
 * component first), the instance being edited, the selection and the hidden parts. Tools are
 * initialized on Load, once Program.window is set. A timer lets parts smooth step by step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using MelsaTor;
using Tao.OpenGl;
using Tao.Platform.Windows;

namespace Sil3D
{
	public class MainWindow : Form
	{
		/// <summary>
		/// Three editors, each projected by the matching entry of Part.transformations; LayoutViews
		/// puts index 0 top left, 1 top right and 2 bottom left.
		/// </summary>
		public Sil3DEditorPanel[] editors = new Sil3DEditorPanel[3];
		public SimpleOpenGlControl renderBox = new SimpleOpenGlControl();
		/// <summary>
		/// Only the zoom tool is given this handler, in OnLoad, so no other tool acts on the 3D
		/// view.
		/// </summary>
		public InputHandler renderBoxInput = new InputHandler();
		public MessageTextBox messageTextBox = new MessageTextBox();
		public MenuStrip menu = new MenuStrip();
		public FlowLayoutPanel toolPanel = new FlowLayoutPanel();
		/// <summary>
		/// Started in OnLoad; every 40 ms it asks each part to step its smoothing and redraws the
		/// 3D view if any part changed.
		/// </summary>
		public Timer smoothingTimer = new Timer();

		public PointerTool pointerTool = new PointerTool();
		public PenTool penTool = new PenTool();
		public AddNewPartTool addNewPartTool = new AddNewPartTool();
		public HandlePointerTool handlePointerTool = new HandlePointerTool();
		public MoveScaleTool moveScaleTool = new MoveScaleTool();
		public ChangeHandleTypeTool changeHandleTypeTool = new ChangeHandleTypeTool();
		public SetSubtractionTool setSubtractionTool = new SetSubtractionTool();
		public ZoomTool zoomTool = new ZoomTool();
		public PanViewTool panViewTool = new PanViewTool();
		public RadioButton pointerRadioButton;
		/// <summary>
		/// Its keys are the tools that OnLoad initializes, so only a tool registered through
		/// AddToolButton gets initialized.
		/// </summary>
		public Dictionary<Tool, RadioButton> toolRadioButtons = new Dictionary<Tool, RadioButton>();

		/// <summary>
		/// Index 0 must be the world component: NewModel puts it there, and Open builds the world
		/// instance from components[0].
		/// </summary>
		public List<Component> Components = new List<Component>();
		public ComponentInstance worldInstance;
		public List<Part> SelectedParts = new List<Part>();
		public List<ComponentInstance> SelectedComponentInstances = new List<ComponentInstance>();
		/// <summary>
		/// Each hidden part is paired with the instance being edited when it was hidden; RemovePart
		/// drops a part's pairs and ShowAll clears them all.
		/// </summary>
		public List<Pair<ComponentInstance, Part>> hiddenParts = new List<Pair<ComponentInstance, Part>>();
		public double zoom3D = 1;
		/// <summary>
		/// The 3D view's starting turn: the product of a 0.4 radian rotation about X and a 0.6
		/// radian rotation about Y.
		/// </summary>
		public Matrix4x4 sceneTransformation = Matrix4x4.RotationMatrixX(0.4) * Matrix4x4.RotationMatrixY(0.6);
		/// <summary>
		/// The editor the mouse was last pressed in: copy and paste silhouette work on its view.
		/// </summary>
		public int lastEditor;

		public event SelectedPartsChangedDelegate SelectedPartsChanged;
		public event EditingComponentInstanceChangedDelegate EditingComponentInstanceChanged;

		public MainWindow()
		{
			Text = "Sil3D";
			ClientSize = new Size(1200, 900);
			KeyPreview = true;

			for (int i = 0; i < 3; i++)
			{
				Sil3DEditorPanel editor = new Sil3DEditorPanel();
				editor.ProjectionMatrix = Part.transformations[i];
				editor.OriginalProjectionMatrix = Part.transformations[i];
				editor.BorderStyle = BorderStyle.FixedSingle;
				editor.input = new InputHandler();
				editor.input.Initialize(editor);
				// A copy of i made inside the loop body, so each MouseDown handler records its own
				// editor index rather than the loop variable's final value of 3.
				int view = i;
				editor.MouseDown += (s, e) => lastEditor = view;
				editors[i] = editor;
				Controls.Add(editor);
			}
			renderBox.BorderStyle = BorderStyle.FixedSingle;
			renderBoxInput.Initialize(renderBox);
			renderBox.Paint += renderBox_Paint;
			Controls.Add(renderBox);

			messageTextBox.ReadOnly = true;
			Controls.Add(messageTextBox);
			// From here on every message Logging posts is shown in the message box with its
			// colour.
			Logging.log.MessageAdded += (color, text) => messageTextBox.PostMessage(color, text);

			toolPanel.FlowDirection = FlowDirection.TopDown;
			pointerRadioButton = AddToolButton("Pointer", pointerTool);
			AddToolButton("Pen", penTool);
			AddToolButton("Add new part", addNewPartTool);
			AddToolButton("Handle pointer", handlePointerTool);
			AddToolButton("Move / scale", moveScaleTool);
			AddToolButton("Handle type", changeHandleTypeTool);
			AddToolButton("Set subtraction", setSubtractionTool);
			AddToolButton("Zoom", zoomTool);
			AddToolButton("Pan view", panViewTool);
			Controls.Add(toolPanel);

			CreateMenu();
			Controls.Add(menu);
			MainMenuStrip = menu;

			// Runs before any tool exists, so the window starts by editing an empty World
			// component.
			NewModel();
			Layout += (s, e) => LayoutViews();
			smoothingTimer.Interval = 40;
			smoothingTimer.Tick += smoothingTimer_Tick;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Each tool gets the three editors' input handlers in editor index order.
			foreach (Tool tool in toolRadioButtons.Keys)
			{
				tool.Initialize(editors[0].input, editors[1].input, editors[2].input);
			}
			zoomTool.AddInputHandler(renderBoxInput);
			LayoutViews(); // the GL context takes the 3D view's size when it is made
			renderBox.InitializeContexts();
			// Checking the button already sets CurrentTool through its CheckedChanged handler; the
			// next line sets the same tool again.
			pointerRadioButton.Checked = true;
			CurrentTool = pointerTool;
			smoothingTimer.Start();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			// Escape discards what the pen tool is building whichever tool is active; KeyPreview
			// lets the form see the key before the focused control.
			if (e.KeyCode == Keys.Escape)
			{
				penTool.RemoveCurrentlyBuilding();
			}
		}

		RadioButton AddToolButton(string text, Tool tool)
		{
			RadioButton button = new RadioButton();
			button.Text = text;
			button.Width = 110;
			// Both the button being checked and the one being unchecked raise this event; only the
			// checked one switches the tool.
			button.CheckedChanged += (s, e) =>
			{
				if (button.Checked)
					CurrentTool = tool;
			};
			toolRadioButtons[tool] = button;
			toolPanel.Controls.Add(button);
			return button;
		}

		void AddMenuItem(ToolStripMenuItem parent, string text, Keys keys, EventHandler click)
		{
			// With Keys.None the item gets no shortcut.
			ToolStripMenuItem item = new ToolStripMenuItem(text, null, click);
			item.ShortcutKeys = keys;
			parent.DropDownItems.Add(item);
		}

		void CreateMenu()
		{
			ToolStripMenuItem file = new ToolStripMenuItem("File");
			AddMenuItem(file, "Open...", Keys.Control | Keys.O, (s, e) =>
			{
				OpenFileDialog ofd = new OpenFileDialog();
				ofd.Filter = "Sil3D models|*.xml|All|*.*";
				if (ofd.ShowDialog() == DialogResult.OK)
					Open(ofd.FileName);
			});
			AddMenuItem(file, "Save...", Keys.Control | Keys.S, (s, e) =>
			{
				SaveFileDialog sfd = new SaveFileDialog();
				sfd.Filter = "Sil3D models|*.xml|All|*.*";
				if (sfd.ShowDialog() == DialogResult.OK)
					Save(sfd.FileName);
			});
			AddMenuItem(file, "Exit", Keys.None, (s, e) => Close());

			ToolStripMenuItem edit = new ToolStripMenuItem("Edit");
			AddMenuItem(edit, "Copy", Keys.Control | Keys.C, (s, e) => Sil3DClipboard.CopyCurrentlySelectedParts());
			AddMenuItem(edit, "Paste", Keys.Control | Keys.V, (s, e) => Sil3DClipboard.PasteParts());
			AddMenuItem(edit, "Copy silhouette", Keys.None, (s, e) => Sil3DClipboard.CopyCurrentlySelectedSilhouette(lastEditor));
			AddMenuItem(edit, "Paste silhouette", Keys.None, (s, e) => Sil3DClipboard.PasteSilhouette(lastEditor));

			ToolStripMenuItem part = new ToolStripMenuItem("Part");
			AddMenuItem(part, "Make all sharp", Keys.None, (s, e) => ChangeSelectedParts(p => p.MakeAllSharp()));
			AddMenuItem(part, "Make all smooth", Keys.None, (s, e) => ChangeSelectedParts(p => p.MakeAllSmooth()));
			ToolStripMenuItem smoothing = new ToolStripMenuItem("Smoothing type");
			foreach (PartSmoothingType type in Enum.GetValues(typeof(PartSmoothingType)))
			{
				// t keeps this iteration's value for the click handler, so each item sets its own
				// smoothing type on every selected part.
				PartSmoothingType t = type;
				AddMenuItem(smoothing, type.ToString(), Keys.None, (s, e) => ChangeSelectedParts(p => p.SmoothingType = t));
			}
			part.DropDownItems.Add(smoothing);
			AddMenuItem(part, "Hide selected", Keys.None, (s, e) => HideSelected());
			AddMenuItem(part, "Show all", Keys.None, (s, e) => ShowAll());

			ToolStripMenuItem component = new ToolStripMenuItem("Component");
			AddMenuItem(component, "Create component", Keys.None, (s, e) => CreateComponent());
			AddMenuItem(component, "Leave component", Keys.None, (s, e) =>
			{
				// Does nothing when the edited instance has no parent; otherwise editing moves up
				// one level and the selection is cleared.
				if (EditingComponentInstance.parent != null)
					EditingComponentInstance = EditingComponentInstance.parent;
			});

			ToolStripMenuItem help = new ToolStripMenuItem("Help");
			AddMenuItem(help, "Tutorial", Keys.None, (s, e) => new TutorialDialog().Show());
			AddMenuItem(help, "Timers", Keys.None, (s, e) => Timing.PresentTimers());

			menu.Items.AddRange(new ToolStripItem[] { file, edit, part, component, help });
		}

		void LayoutViews()
		{
			int top = menu.Height;
			int left = 120;
			int messageHeight = 100;
			// Four views share a 2×2 grid right of the tool panel and above the message box: with
			// a 1200×900 client and a 24-pixel menu, each view is (1200−120)/2 = 540 wide and
			// (900−24−100)/2 = 388 high.
			int width = (ClientSize.Width - left) / 2;
			int height = (ClientSize.Height - top - messageHeight) / 2;
			toolPanel.SetBounds(0, top, left, ClientSize.Height - top - messageHeight);
			editors[0].SetBounds(left, top, width, height);
			editors[1].SetBounds(left + width, top, width, height);
			editors[2].SetBounds(left, top + height, width, height);
			renderBox.SetBounds(left + width, top + height, width, height);
			messageTextBox.SetBounds(0, top + 2 * height, ClientSize.Width, messageHeight);
			InvalidateAll();
		}

		#region Model state

		Tool currentTool;
		public Tool CurrentTool
		{
			get { return currentTool; }
			set
			{
				// At most one tool is enabled: the old one is disabled before the new one is
				// enabled, and assigning null throws at the Enabled line.
				if (currentTool != null)
					currentTool.Enabled = false;
				currentTool = value;
				currentTool.Enabled = true;
				InvalidateAll();
			}
		}

		ComponentInstance editingComponentInstance;
		public ComponentInstance EditingComponentInstance
		{
			get { return editingComponentInstance; }
			set
			{
				// Changing the edited instance clears the whole selection, then raises
				// EditingComponentInstanceChanged before UpdateSelectedParts raises
				// SelectedPartsChanged.
				editingComponentInstance = value;
				SelectedParts.Clear();
				SelectedComponentInstances.Clear();
				if (EditingComponentInstanceChanged != null)
					EditingComponentInstanceChanged();
				UpdateSelectedParts();
			}
		}

		public List<Part> AllParts
		{
			// A new list is built on each get, so loops over it aren't disturbed when a
			// component's parts change.
			get { return Components.SelectMany(c => c.parts).ToList(); }
		}

		Vector3 editorsViewCenter = Vector3.ZERO;
		/// <summary>
		/// The world point every editor is centred on.
		/// </summary>
		public Vector3 EditorsViewCenter
		{
			get { return editorsViewCenter; }
			set
			{
				editorsViewCenter = value;
				// Each editor's screen centre is the world point mapped through the inverse of its
				// projection, keeping X and Y; the zoom methods reassign the current value to
				// apply this again.
				foreach (Sil3DEditorPanel editor in editors)
					editor.input.ScreenCenter = (editor.ProjectionMatrix.Inverse * value).Vector2;
			}
		}

		void NewModel()
		{
			// Replaces the model with a single empty World component; assigning
			// EditingComponentInstance last clears the selection and notifies listeners.
			Component world = new Component();
			world.name = "World";
			Components = new List<Component> { world };
			hiddenParts.Clear();
			worldInstance = new ComponentInstance();
			worldInstance.Component = world;
			EditingComponentInstance = worldInstance;
		}

		public Part CreatePart()
		{
			Part part = new Part();
			EditingComponentInstance.Component.parts.Add(part);
			SetPartID(part);
			return part;
		}

		public void SetPartID(Part part)
		{
			// One more than the highest ID among the other parts, or 0 when there are none: IDs 0,
			// 3 and 5 give 6. Excluding the part itself means calling this again on the same part
			// yields the same ID, and gaps are never refilled.
			part.ID = AllParts.Where(p => p != part).Select(p => p.ID).DefaultIfEmpty(-1).Max() + 1;
		}

		public void RemovePart(Part part)
		{
			// Taken out of every component's list, whichever one holds it; Remove does nothing for
			// the others.
			foreach (Component component in Components)
				component.parts.Remove(part);
			SelectedParts.Remove(part);
			hiddenParts.RemoveAll(h => h.b == part);
			InvalidateAll();
		}

		public void ConstructPart(Part part)
		{
			// Rebuilds the part's 3D hull; only the 3D view is redrawn, since the editors draw
			// silhouettes.
			part.GenerateVisualHull();
			InvalidateRenderBox();
		}

		public void RebuildSelectedParts()
		{
			// Loops over a copy of the selection rather than the live list.
			foreach (Part part in SelectedParts.ToList())
				ConstructPart(part);
		}

		public void UpdateSelectedParts()
		{
			if (SelectedPartsChanged != null)
				SelectedPartsChanged();
			InvalidateAll();
		}

		void ChangeSelectedParts(Action<Part> change)
		{
			foreach (Part part in SelectedParts.ToList())
			{
				change(part);
				ConstructPart(part);
			}
			InvalidateAll();
		}

		public List<SilhouetteInstance> GenerateSilhouettesInView(Matrix4x4 projection)
		{
			// Expands the world instance into placed part instances and gathers the silhouettes
			// each yields under the projection; ChangeHandleTypeTool picks handles and edges from
			// this list.
			return worldInstance.GeneratePartInstances().SelectMany(p => p.GenerateSilhouettes(projection)).ToList();
		}

		void HideSelected()
		{
			// Parts are hidden against the instance now being edited, while selected component
			// instances are hidden through their reference, which hides that placement wherever it
			// appears.
			foreach (Part part in SelectedParts)
				hiddenParts.Add(new Pair<ComponentInstance, Part>(EditingComponentInstance, part));
			foreach (ComponentInstance instance in SelectedComponentInstances)
				instance.componentReference.hidden = true;
			SelectedParts.Clear();
			SelectedComponentInstances.Clear();
			UpdateSelectedParts();
		}

		void ShowAll()
		{
			hiddenParts.Clear();
			foreach (Component component in Components)
				foreach (ComponentReference reference in component.componentReferences)
					reference.hidden = false;
			InvalidateAll();
		}

		/// <summary>
		/// Shows the dialog, then moves the selected parts into a new component, placed in the
		/// edited one by a reference.
		/// </summary>
		void CreateComponent()
		{
			// Nothing happens without selected parts; otherwise the new component is built once
			// the dialog closes.
			if (SelectedParts.Count == 0)
				return;
			new CreateComponentDialog().ShowDialog(this);
			Component component = new Component();
			// The ID is the count before adding, e.g. 3 when World and two other components exist.
			component.ID = Components.Count;
			component.name = "Component " + component.ID;
			foreach (Part part in SelectedParts)
			{
				EditingComponentInstance.Component.parts.Remove(part);
				component.parts.Add(part);
			}
			ComponentReference reference = new ComponentReference();
			reference.Component = component;
			EditingComponentInstance.Component.componentReferences.Add(reference);
			Components.Add(component);
			SelectedParts.Clear();
			SelectedComponentInstances.Clear();
			// Selects the new component's instances that lie under the edited instance, found by
			// their reference, so the new component is selected.
			SelectedComponentInstances.AddRange(worldInstance.GenerateComponentInstances().Where(c => c.componentReference == reference && c.HasAncestor(EditingComponentInstance)));
			foreach (Part part in component.parts)
				ConstructPart(part);
			UpdateSelectedParts();
		}

		#endregion

		#region Saving and opening

		/// <summary>
		/// Saves the components, the world component first. A reference saves a copy of its
		/// component; Open puts the one with the same ID back in its place.
		/// </summary>
		public void Save(string filename)
		{
			// IDs are rewritten to list positions before writing, so every ID is unique and each
			// reference's saved component ID is one Open can find.
			for (int i = 0; i < Components.Count; i++)
				Components[i].ID = i;
			using (StreamWriter writer = new StreamWriter(filename))
				new XmlSerializer(typeof(List<Component>)).Serialize(writer, Components);
		}

		public void Open(string filename)
		{
			List<Component> components;
			using (StreamReader reader = new StreamReader(filename))
				components = (List<Component>)new XmlSerializer(typeof(List<Component>)).Deserialize(reader);
			foreach (Component component in components)
			{
				foreach (ComponentReference reference in component.componentReferences)
					reference.Component = components.First(c => c.ID == reference.Component.ID);
				foreach (Part part in component.parts)
					foreach (Silhouette silhouette in part.silhouettes)
					{
						// The silhouette's link back to its part is restored after loading, and
						// its spline's polygon is regenerated.
						silhouette.part = part;
						silhouette.spline.GeneratePolygon();
					}
			}
			Components = components;
			hiddenParts.Clear();
			worldInstance = new ComponentInstance();
			// The first saved component becomes the world, matching the order Save wrote.
			worldInstance.Component = components[0];
			EditingComponentInstance = worldInstance;
			// Once the edited instance is set, every part's hull is rebuilt.
			foreach (Part part in AllParts)
				ConstructPart(part);
			InvalidateAll();
		}

		#endregion

		#region Drawing

		/// <summary>
		/// Invalidate only queues repaints; UpdateAll's Refresh repaints straight away.
		/// </summary>
		public void InvalidateAll()
		{
			foreach (Sil3DEditorPanel editor in editors)
				editor.Invalidate();
			InvalidateRenderBox();
		}

		public void UpdateAll()
		{
			foreach (Sil3DEditorPanel editor in editors)
				editor.Refresh();
			UpdateRenderBox();
		}

		public void InvalidateRenderBox()
		{
			renderBox.Invalidate();
		}

		public void UpdateRenderBox()
		{
			renderBox.Refresh();
		}

		public void EditorZoomIn()
		{
			// Each step scales zoom by √2, so two zoom-ins double it and two zoom-outs halve it.
			foreach (Sil3DEditorPanel editor in editors)
				editor.input.Zoom *= Math.Sqrt(2);
			EditorsViewCenter = EditorsViewCenter;
			InvalidateAll();
		}

		public void EditorZoomOut()
		{
			foreach (Sil3DEditorPanel editor in editors)
				editor.input.Zoom /= Math.Sqrt(2);
			EditorsViewCenter = EditorsViewCenter;
			InvalidateAll();
		}

		void smoothingTimer_Tick(object sender, EventArgs e)
		{
			bool changed = false;
			// |= calls Update on every part even after one has reported a change; the view is
			// redrawn only if any did.
			foreach (Part part in AllParts)
				changed |= part.Update();
			if (changed)
				InvalidateRenderBox();
		}

		/// <summary>
		/// Draws each part instance's 3D model under its transformation, turned by
		/// sceneTransformation and scaled by zoom3D, Y flipped as Mesh.RenderGL does.
		/// </summary>
		void renderBox_Paint(object sender, PaintEventArgs e)
		{
			Gl.glViewport(0, 0, renderBox.Width, renderBox.Height);
			Gl.glClearColor(1, 1, 1, 1);
			Gl.glClear(Gl.GL_COLOR_BUFFER_BIT | Gl.GL_DEPTH_BUFFER_BIT);
			Gl.glMatrixMode(Gl.GL_PROJECTION);
			Gl.glLoadIdentity();
			// Orthographic projection centred on the view at one unit per pixel, with a depth
			// range of ±100000 so models aren't cut off front or back.
			Gl.glOrtho(-renderBox.Width / 2.0, renderBox.Width / 2.0, -renderBox.Height / 2.0, renderBox.Height / 2.0, -100000, 100000);
			Gl.glMatrixMode(Gl.GL_MODELVIEW);
			Gl.glLoadIdentity();
			Gl.glEnable(Gl.GL_DEPTH_TEST);
			Gl.glEnable(Gl.GL_NORMALIZE);
			Gl.glEnable(Gl.GL_LIGHT0);
			Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_POSITION, new float[] { 0.3f, 0.5f, 1, 0 });
			// Negating both Y and Z is a half turn about X, scaled by zoom3D, so Y is flipped
			// without mirroring the model.
			Gl.glScaled(zoom3D, -zoom3D, -zoom3D);
			sGl.glMultMatrix(sceneTransformation);
			// The editors' view centre is moved to the origin, so the 3D view turns about the same
			// point the editors are centred on.
			sGl.glTranslate(-EditorsViewCenter);
			foreach (PartInstance instance in worldInstance.GeneratePartInstances())
			{
				// The smoothed hull is drawn if present, otherwise the remeshed one; a part with
				// neither is skipped.
				Polyhedron model = instance.part.part3D.smoothedVh ?? instance.part.part3D.remeshedVh;
				if (model == null)
					continue;
				// Push and pop keep one instance's transformation from carrying over to the next.
				Gl.glPushMatrix();
				sGl.glMultMatrix(instance.Transformation);
				sGl.RenderPolyhedron(model, instance.part.Material.diffuse, false, false, true, false, false, false, false);
				Gl.glPopMatrix();
			}
			Gl.glFlush();
		}

		#endregion
	}
}
