/*
 * Drives the whole program through a MainWindow: tools are chosen through its radio buttons,
 * editors are clicked and dragged through their InputHandlers, and menus, keys and dialogs are
 * worked as a user would, after which parts, silhouettes, splines and models are checked. Ui owns
 * one background STA thread that runs every test body in turn, each on a new MainWindow that it
 * registers as Program.window and disposes afterwards. Press, Move, Drag and Square take world
 * coordinates in an editor and convert them to that editor's screen position, so tests can name
 * outline points directly.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MelsaTor;
using Sil3D;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sil3D.Tests
{
	/// <summary>
	/// Runs Windows Forms work on one thread, as the program does, and drives a MainWindow through
	/// its editors' InputHandlers and its menu.
	/// </summary>
	public static class Ui
	{
		/// <summary>
		/// Work items for the UI thread; Run adds one per test and blocks until it has run.
		/// </summary>
		static BlockingCollection<Action> queue = new BlockingCollection<Action>();

		/// <summary>
		/// Starts the single consumer thread on first use of Ui: STA as Windows Forms requires, and
		/// background so its endless loop over the queue doesn't keep the test process alive.
		/// </summary>
		static Ui()
		{
			Thread thread = new Thread(() => { foreach (Action a in queue.GetConsumingEnumerable()) a(); });
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
		}

		/// <summary>
		/// Caller side: blocks on done, then rethrows a failure from the UI thread wrapped with its
		/// message, so xUnit reports it against the test.
		/// </summary>
		public static void Run(Action<MainWindow> test)
		{
			Exception error = null;
			ManualResetEvent done = new ManualResetEvent(false);
			queue.Add(() =>
			{
				MainWindow window = null;
				try
				{
					window = new MainWindow();
					// Program.window is set through reflection before Show, so program code
					// reading that static field finds this window.
					typeof(MainWindow).Assembly.GetType("Sil3D.Program").GetField("window").SetValue(null, window);
					window.Show();
					// Lets the new window's pending messages run before the test body.
					Application.DoEvents();
					test(window);
				}
				catch (Exception e) { error = e; }
				// The window is disposed whether or not the body failed, before done releases the
				// caller.
				if (window != null) window.Dispose();
				done.Set();
			});
			done.WaitOne();
			if (error != null) throw new Exception(error.Message, error);
		}

		/// <summary>
		/// A click: both state changes happen at one position, so tools see press and release with
		/// no movement; right picks the right button.
		/// </summary>
		public static void Press(Sil3DEditorPanel editor, double x, double y, bool right = false)
		{
			Move(editor, x, y);
			if (right) { editor.input.RmbState = true; editor.input.RmbState = false; }
			else { editor.input.LmbState = true; editor.input.LmbState = false; }
			// Pumps messages so work the click queued runs before the next step.
			Application.DoEvents();
		}

		public static void Move(Sil3DEditorPanel editor, double x, double y)
		{
			InputHandler input = editor.input;
			// Inverse of the editor's screen-to-world mapping: with Zoom 2 and ScreenCenter (10,
			// 0), world (60, 0) lands 100 pixels right of RenderBoxCenter.
			input.MousePos = input.RenderBoxCenter + (new Vector2(x, y) - input.ScreenCenter) * input.Zoom;
		}

		public static void Square(MainWindow w, int view, double x0, double y0, double size)
		{
			// Selects the pen on each call, so the corners become pen points whatever tool was
			// current.
			w.toolRadioButtons[w.penTool].Checked = true;
			Sil3DEditorPanel e = w.editors[view];
			// Corners go +x, then +y from (x0, y0), and the fifth press returns to the start to
			// close the outline; handle 2 is therefore (x0 + size, y0 + size).
			Press(e, x0, y0); Press(e, x0 + size, y0); Press(e, x0 + size, y0 + size); Press(e, x0, y0 + size); Press(e, x0, y0);
		}

		/// <summary>
		/// Runs an action that opens modal dialogs, closing or answering each one; returns their titles.
		/// </summary>
		public static string CloseDialogs(Action action, Action<Form> answer = null)
		{
			string titles = "";
			// A Windows Forms timer ticks on this UI thread, which keeps pumping messages inside a
			// modal dialog's loop, so the handler can reach a dialog that action is blocked on.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 300;
			timer.Tick += (s, e) =>
			{
				// The list is copied first, as closing a form changes Application.OpenForms; every
				// form but the MainWindow is handled, each title logged with a trailing ";".
				foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !(f is MainWindow)).ToList())
				{
					titles += f.Text + ";";
					if (answer != null) answer(f);
					else f.Close();
				}
			};
			timer.Start();
			action();
			timer.Stop();
			// Returns an empty string when no dialog was seen while action ran.
			return titles;
		}

		public static void Key(MainWindow w, Keys key)
		{
			// OnKeyDown is protected, so it is invoked by reflection; the window reacts as to a
			// key pressed on it.
			typeof(Form).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(w, new object[] { new KeyEventArgs(key) });
			Application.DoEvents();
		}

		/// <summary>
		/// Holds or releases Shift as Control.ModifierKeys reads it, from Mono's X11 keyboard state.
		/// </summary>
		public static void Shift(bool down)
		{
			object keyboard = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("Keyboard", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
			byte[] keys = (byte[])keyboard.GetType().GetField("key_state_table", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(keyboard);
			keys[(int)Keys.ShiftKey] = (byte)(down ? 0x80 : 0);
		}

		public static void Drag(Sil3DEditorPanel editor, double x0, double y0, double x1, double y1)
		{
			// The Move between press and release makes this a drag: the tool sees the mouse move
			// while the button is held.
			Move(editor, x0, y0);
			editor.input.LmbState = true;
			Move(editor, x1, y1);
			editor.input.LmbState = false;
			Application.DoEvents();
		}

		public static void Menu(MainWindow w, params string[] path)
		{
			ToolStripItemCollection items = w.menu.Items;
			ToolStripMenuItem item = null;
			foreach (string name in path)
			{
				// Each name is matched on Text at its level; First throws if one is missing, and
				// an empty path leaves item null.
				item = items.OfType<ToolStripMenuItem>().First(i => i.Text == name);
				items = item.DropDownItems;
			}
			// Only the last item of the path is clicked.
			item.PerformClick();
			Application.DoEvents();
		}
	}

	public class ProgramTests
	{
		[Fact]
		public void PenDrawsAClosedPartWithAModel()
		{
			Ui.Run(w =>
			{
				w.toolRadioButtons[w.penTool].Checked = true;
				Sil3DEditorPanel e = w.editors[0];
				// Four corners, then a press at (−42, −50), 8 from the start, which closes the
				// outline on the first point rather than adding a fifth handle.
				Ui.Press(e, -50, -50); Ui.Press(e, 50, -50); Ui.Press(e, 50, 50); Ui.Press(e, -50, 50); Ui.Press(e, -42, -50);
				Part part = w.AllParts.Single();
				Assert.Equal(4, part.silhouettes.Single().spline.handles.Count);
				Assert.True(part.silhouettes.Single().spline.Closed);
				// One square silhouette gives a six-facet block.
				Assert.Equal(6, part.part3D.vh.Facets.Count);
				Polyhedron model = part.part3D.vh;
				// Three presses and a move in the side view build a silhouette in progress, and
				// the part's model already changes while it is unfinished.
				Ui.Press(w.editors[1], 0, 0); Ui.Press(w.editors[1], 30, 0); Ui.Press(w.editors[1], 30, 30); Ui.Move(w.editors[1], 0, 30);
				Assert.NotEqual(model.Vertices.Select(v => v.pos), part.part3D.vh.Vertices.Select(v => v.pos));
				// Escape cancels the unfinished silhouette: the same part remains and its model
				// positions are as before.
				Ui.Key(w, Keys.Escape);
				Assert.Same(part, w.AllParts.Single());
				Assert.Equal(model.Vertices.Select(v => v.pos), part.part3D.vh.Vertices.Select(v => v.pos));
				// A new press in the third editor starts a silhouette with the top view
				// projection.
				Ui.Press(w.editors[2], 0, 0);
				Assert.Equal(Matrix4x4.TOP_VIEW, w.penTool.currentlyBuildingSilhouette.projection);
			});
		}

		[Fact]
		public void StartShowsEditorsToolsMenuAndMessages()
		{
			Ui.Run(w =>
			{
				// Editor order matches Part.transformations: editor 0 shows the identity view, 1
				// SIDE_VIEW, 2 TOP_VIEW.
				Assert.Equal(Part.transformations, w.editors.Select(e => e.ProjectionMatrix).ToArray());
				Assert.True(w.editors.All(e => e.Visible && e.input.target == e));
				Assert.True(w.renderBox.Visible);
				int[] scissor = new int[4];
				w.renderBox.MakeCurrent();
				Tao.OpenGl.Gl.glGetIntegerv(Tao.OpenGl.Gl.GL_SCISSOR_BOX, scissor);
				// The scissor box covers the whole client area of the render box.
				Assert.Equal(new[] { 0, 0, w.renderBox.ClientSize.Width, w.renderBox.ClientSize.Height }, scissor);
				Assert.Equal(9, w.toolRadioButtons.Count);
				Assert.True(w.pointerRadioButton.Checked);
				Assert.Same(w.pointerTool, w.CurrentTool);
				// The current tool is enabled and the pen is not; choosing the pen swaps the two
				// flags.
				Assert.True(w.pointerTool.Enabled && !w.penTool.Enabled);
				Assert.Equal(new[] { "File", "Edit", "Part", "Component", "Help" }, w.menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
				Logging.LogMessage(System.Drawing.Color.Red, "hello log");
				Assert.Contains("hello log", w.messageTextBox.Text);
				w.toolRadioButtons[w.penTool].Checked = true;
				Assert.True(w.penTool.Enabled && !w.pointerTool.Enabled);
			});
		}

		[Fact]
		public void TimersMenuListsTimers()
		{
			Ui.Run(w =>
			{
				Timing.StartTimer("test timer");
				Timing.StopTimer("test timer");
				Ui.Menu(w, "Help", "Timers");
				TimersWindow timers = Application.OpenForms.OfType<TimersWindow>().Single();
				ListViewItem item = timers.list.Items.Cast<ListViewItem>().Single(i => i.Text == "test timer");
				// The list shows the timer's elapsed milliseconds with one decimal.
				Assert.Equal(Timing.timers["test timer"].Elapsed.TotalMilliseconds.ToString("0.0"), item.SubItems[1].Text);
				timers.Close();
			});
		}

		[Fact]
		public void AddNewPartStartsAnOpenOutlineThatThePointerCloses()
		{
			Ui.Run(w =>
			{
				w.toolRadioButtons[w.addNewPartTool].Checked = true;
				Sil3DEditorPanel e = w.editors[0];
				// The first press makes a part with an open outline and hands over to the pointer
				// tool; further presses extend the outline until one lands on its start.
				Ui.Press(e, 0, 0);
				Assert.Same(w.pointerTool, w.CurrentTool);
				Spline spline = w.AllParts.Single().silhouettes.Single().spline;
				Assert.False(spline.Closed);
				Ui.Press(e, 100, 0);
				Ui.Press(e, 100, 100);
				Ui.Press(e, 0, 0);
				spline = w.AllParts.Single().silhouettes.Single().spline;
				Assert.True(spline.Closed);
				// Three distinct points; the final press at (0, 0) closes rather than adds.
				Assert.Equal(3, spline.handles.Count);
			});
		}

		[Fact]
		public void SecondViewAddsASilhouetteToTheSelectedPart()
		{
			Ui.Run(w =>
			{
				Ui.Square(w, 0, -50, -50, 100);
				// The part from the first square stays selected, so the side-view square becomes
				// its second silhouette.
				Ui.Square(w, 1, -50, -50, 100);
				Part part = w.AllParts.Single();
				Assert.Equal(2, part.silhouettes.Count);
				Assert.Equal(Matrix4x4.SIDE_VIEW, part.silhouettes[1].projection);
				// a moved instance: its box is moved once, and box faces seen edge-on give no hint
				PartInstance placed = new PartInstance { part = part, Transformation = Matrix4x4.TranslationMatrix(new Vector3(0, 30, 40)) };
				// 90 is the box's half-size 50 plus the instance's 40 along z.
				Assert.Equal(90, placed.GenerateSilhouettes(Matrix4x4.IDENTITY).Single().depth, 6);
				Assert.Equal(2, placed.GenerateSilhouettes(Matrix4x4.TOP_VIEW).Count);
			});
		}

		[Fact]
		public void PointerSelectsAndClears()
		{
			Ui.Run(w =>
			{
				// This square covers x −100..−50, y −50..0; the press at (200, 200) hits nothing
				// and clears the selection.
				Ui.Square(w, 0, -100, -50, 50);
				w.toolRadioButtons[w.pointerTool].Checked = true;
				Ui.Press(w.editors[0], 200, 200);
				Assert.Empty(w.SelectedParts);
				Ui.Square(w, 0, 50, -50, 50);
				Assert.Equal(2, w.AllParts.Count);
				w.toolRadioButtons[w.pointerTool].Checked = true;
				// (−100, −30) lies on the first square's left edge, which selects that part alone.
				Ui.Press(w.editors[0], -100, -30);
				Assert.Equal(new[] { w.AllParts[0] }, w.SelectedParts);
				Ui.Press(w.editors[0], 200, 200);
				Assert.Empty(w.SelectedParts);
			});
		}

		[Fact]
		public void DraggingAHandleMovesItOnTheGrid()
		{
			Ui.Run(w =>
			{
				Ui.Square(w, 0, -50, -50, 100);
				w.toolRadioButtons[w.pointerTool].Checked = true;
				// The release at (82, 77) snaps to the grid point (80, 80), and the corner handle
				// leaves (50, 50).
				Ui.Drag(w.editors[0], 50, 50, 82, 77);
				Spline spline = w.AllParts.Single().silhouettes.Single().spline;
				Assert.Contains(spline.handles, h => h.position == new Vector2(80, 80));
				Assert.DoesNotContain(spline.handles, h => h.position == new Vector2(50, 50));
			});
		}

		[Fact]
		public void RightClickInsertsAndDeletesHandles()
		{
			Ui.Run(w =>
			{
				Ui.Square(w, 0, -50, -50, 100);
				Part part = w.AllParts.Single();
				w.toolRadioButtons[w.zoomTool].Checked = true;
				// With the zoom tool a right press zooms out and leaves the outline alone.
				Ui.Press(w.editors[0], 50, -50, true);
				Assert.True(w.editors[0].input.Zoom < 1);
				Assert.Equal(4, part.silhouettes.Single().spline.handles.Count);
				w.toolRadioButtons[w.pointerTool].Checked = true;
				// With the pointer, a right press on the top edge inserts a handle at (0, 50); one
				// on the corner (50, −50) deletes that handle.
				Ui.Press(w.editors[0], 0, 50, true);
				Spline spline = w.AllParts.Single().silhouettes.Single().spline;
				Assert.Equal(5, spline.handles.Count);
				Assert.Contains(spline.handles, h => h.position == new Vector2(0, 50));
				Ui.Press(w.editors[0], 50, -50, true);
				spline = w.AllParts.Single().silhouettes.Single().spline;
				Assert.Equal(4, spline.handles.Count);
				Assert.DoesNotContain(spline.handles, h => h.position == new Vector2(50, -50));
				// The model follows: no vertex is left at the deleted corner.
				Assert.DoesNotContain(part.part3D.vh.Vertices, v => v.pos.X > 49 && v.pos.Y < -49);
				w.toolRadioButtons[w.penTool].Checked = true;
				Polyhedron model = part.part3D.vh;
				// The pen inserts a handle on the left edge and the model is rebuilt as a new
				// polyhedron; pressed on the corner (−50, −50) it deletes that handle.
				Ui.Press(w.editors[0], -50, 0);
				Assert.Equal(5, part.silhouettes.Single().spline.handles.Count);
				Assert.NotSame(model, part.part3D.vh);
				Ui.Press(w.editors[0], -50, -50);
				Assert.Equal(4, part.silhouettes.Single().spline.handles.Count);
				Assert.DoesNotContain(part.part3D.vh.Vertices, v => v.pos.X < -49 && v.pos.Y < -49);
			});
		}

		[Fact]
		public void ChangeHandleTypeRoundsACorner()
		{
			Ui.Run(w =>
			{
				Ui.Square(w, 0, -50, -50, 100);
				w.toolRadioButtons[w.changeHandleTypeTool].Checked = true;
				// Each press on a corner toggles it between sharp and smooth; a smooth corner is
				// rounded into extra polygon and model vertices.
				Ui.Press(w.editors[0], 50, 50);
				Spline spline = w.AllParts.Single().silhouettes.Single().spline;
				Assert.Equal(Spline.SmoothingType.Smooth, spline.handles.Single(h => h.position == new Vector2(50, 50)).smoothingType);
				Assert.True(spline.SmoothPolygon.vertices.Count > 4);
				Assert.True(w.AllParts.Single().part3D.vh.Vertices.Count > 8);
				Ui.Press(w.editors[0], 50, 50);
				spline = w.AllParts.Single().silhouettes.Single().spline;
				Assert.Equal(Spline.SmoothingType.Sharp, spline.handles.Single(h => h.position == new Vector2(50, 50)).smoothingType);
				// All sharp again, the block is back to its 8 corners.
				Assert.Equal(8, w.AllParts.Single().part3D.vh.Vertices.Count);
				// A press on the bottom edge, away from any handle, again leaves more than 8
				// vertices.
				Ui.Press(w.editors[0], 0, -50);
				Assert.True(w.AllParts.Single().part3D.vh.Vertices.Count > 8);
				// A press in the empty top view just has to pass without an exception.
				Ui.Press(w.editors[2], 0, 0);
			});
		}

		[Fact]
		public void ZoomAndPanTheViews()
		{
			Ui.Run(w =>
			{
				w.toolRadioButtons[w.zoomTool].Checked = true;
				// The zoom press zooms every editor by √2 and centres the views on the pressed
				// point (40, 20).
				Ui.Press(w.editors[0], 40, 20);
				Assert.Equal(Math.Sqrt(2), w.editors[1].input.Zoom, 6);
				Assert.Equal(new Vector3(40, 20, 0), w.EditorsViewCenter);
				Assert.Equal(new Vector2(40, 20), w.editors[0].input.ScreenCenter);
				double zoom3D = w.zoom3D;
				// A click in the 3D view multiplies zoom3D by e^0.5.
				w.renderBoxInput.LmbState = true;
				w.renderBoxInput.LmbState = false;
				Assert.Equal(zoom3D * Math.Exp(0.5), w.zoom3D, 6);
				w.toolRadioButtons[w.panViewTool].Checked = true;
				// Panning drags the content with the mouse: 10 to the right moves the centre from
				// 40 to 30.
				Ui.Drag(w.editors[0], 0, 0, 10, 0);
				Assert.Equal(30, w.EditorsViewCenter.X, 6);
			});
		}

		[Fact]
		public void SetSubtractionWithNothingSelectedFallsBackToThePointer()
		{
			Ui.Run(w =>
			{
				// Choosing the tool with no part selected raises an Error dialog and puts the
				// pointer back.
				string titles = Ui.CloseDialogs(() => w.toolRadioButtons[w.setSubtractionTool].Checked = true);
				Assert.Equal("Error;", titles);
				Assert.Same(w.pointerTool, w.CurrentTool);
				Assert.True(w.pointerRadioButton.Checked);
			});
		}

		[Fact]
		public void SetSubtractionTargetsTheClickedPart()
		{
			Ui.Run(w =>
			{
				// Three parts: the cube (−50..50), a 40 square hole in its middle and a notch at x
				// 30..70, y −50..−10; the presses at (300, 300) clear the selection between
				// squares.
				Ui.Square(w, 0, -50, -50, 100);
				w.toolRadioButtons[w.pointerTool].Checked = true;
				Ui.Press(w.editors[0], 300, 300);
				Ui.Square(w, 0, -20, -20, 40);
				w.toolRadioButtons[w.pointerTool].Checked = true;
				Ui.Press(w.editors[0], 300, 300);
				Ui.Square(w, 0, 30, -50, 40);
				Part cube = w.AllParts[0], hole = w.AllParts[1], notch = w.AllParts[2];
				w.toolRadioButtons[w.pointerTool].Checked = true;
				Ui.Press(w.editors[0], 300, 300);
				// (−20, 0) is on the hole's left edge; with the hole selected, the set-subtraction
				// press on the cube's right edge (50, 0) makes it subtract from the cube.
				Ui.Press(w.editors[0], -20, 0);
				w.toolRadioButtons[w.setSubtractionTool].Checked = true;
				Ui.Press(w.editors[0], 50, 0);
				Assert.Equal(Part.Type.Subtraction, hole.type);
				Assert.Equal(cube.ID, hole.targetId);
				Assert.Same(w.pointerTool, w.CurrentTool);
				// A subtraction part has no model of its own; its cut shows in the cube's facets.
				Assert.Null(hole.part3D.vh);
				int withHole = cube.part3D.vh.Facets.Count;
				Assert.True(withHole > 6);
				Ui.Press(w.editors[0], 300, 300);
				// (70, −30) is on the notch's right edge.
				Ui.Press(w.editors[0], 70, -30);
				Assert.Equal(new[] { notch }, w.SelectedParts);
				w.toolRadioButtons[w.setSubtractionTool].Checked = true;
				Ui.Move(w.editors[0], 20, 0);
				// (20, 0) is on the hole's right edge; pressing there raises an Error dialog, and
				// only the next press, on the cube, makes the notch subtract.
				Assert.Equal("Error;", Ui.CloseDialogs(() => w.editors[0].input.LmbState = true));
				Ui.Press(w.editors[0], 50, 0);
				Assert.Equal(Part.Type.Subtraction, notch.type);
				Assert.NotEqual(withHole, cube.part3D.vh.Facets.Count);
				w.toolRadioButtons[w.setSubtractionTool].Checked = true;
				// With the tool on, a press on empty space turns the selected notch back into a
				// root part, and the cube returns to the facet count it had with the hole alone.
				Ui.Press(w.editors[0], 300, 300);
				Assert.Equal(Part.Type.Root, notch.type);
				Assert.Equal(withHole, cube.part3D.vh.Facets.Count);
			});
		}

		[Fact]
		public void EditorButtonsDeleteAndSetView()
		{
			Ui.Run(w =>
			{
				Ui.Square(w, 0, -50, -50, 100);
				Sil3DEditorPanel side = w.editors[1];
				// Set view makes the scene transformation the transpose of the side projection,
				// which for this orthonormal matrix is its inverse.
				side.Controls.OfType<Button>().Single(c => c.Text == "Set view").PerformClick();
				Assert.Equal(side.ProjectionMatrix.Transpose, w.sceneTransformation);
				w.toolRadioButtons[w.pointerTool].Checked = true;
				// Deleting the only silhouette leaves no part.
				w.editors[0].Controls.OfType<Button>().Single(c => c.Text == "Delete silhouette").PerformClick();
				Assert.Empty(w.AllParts);
				string image = System.IO.Path.GetTempFileName();
				new System.Drawing.Bitmap(30, 20).Save(image, System.Drawing.Imaging.ImageFormat.Png);
				// A 30 × 20 PNG loads as the guide image; an empty path clears it.
				side.LoadGuideImage(image);
				Assert.Equal(30, side.guideImage.Width);
				side.LoadGuideImage("");
				Assert.Null(side.guideImage);
				Button load = side.Controls.OfType<Button>().Single(c => c.Text == "Load guide image");
				string notImage = System.IO.Path.GetTempFileName();
				// The answer puts an empty temp file, which is no image, into the dialog's file
				// name box, found as the combo box with empty text, and clicks Open.
				Ui.CloseDialogs(load.PerformClick, f => { f.Controls.OfType<ComboBox>().Single(c => c.Text == "").Text = notImage; f.Controls.OfType<Button>().Single(c => c.Text == "Open").PerformClick(); });
				Assert.Equal("Load guide image", load.Text);
				// Loading fails, the button caption stays as it was, and the error goes to the
				// log.
				Assert.StartsWith("Error loading guide image", Logging.log.messages.Last());
			});
		}

		[Fact]
		public void MakeAllSmoothAndSharpChangeTheOutlines()
		{
			Ui.Run(w =>
			{
				Ui.Square(w, 0, -50, -50, 100);
				Part part = w.AllParts.Single();
				// Make all smooth clears AllSharp and Make all sharp sets it again; the
				// three-level path picks an entry from a submenu.
				Ui.Menu(w, "Part", "Make all smooth");
				Assert.False(part.AllSharp);
				Ui.Menu(w, "Part", "Make all sharp");
				Assert.True(part.AllSharp);
				Ui.Menu(w, "Part", "Smoothing type", "fullSmoothing");
				Assert.Equal(PartSmoothingType.fullSmoothing, part.SmoothingType);
			});
		}

		[Fact]
		public void SavedModelOpensAgain()
		{
			Ui.Run(w =>
			{
				Ui.Square(w, 0, -50, -50, 100);
				Ui.Square(w, 1, -50, -50, 100);
				w.toolRadioButtons[w.pointerTool].Checked = true;
				Ui.Press(w.editors[0], 300, 300);
				Ui.Square(w, 0, -20, -20, 40);
				// The inner square subtracts from the cube, and the cube's handle 2, (50, 50), is
				// made smooth, so the file must carry type, target and handle smoothing.
				w.AllParts[1].type = Part.Type.Subtraction;
				w.AllParts[1].targetId = w.AllParts[0].ID;
				w.AllParts[0].silhouettes[0].spline.handles[2].smoothingType = Spline.SmoothingType.Smooth;
				// Create component opens a dialog, which is closed unanswered.
				Ui.CloseDialogs(() => Ui.Menu(w, "Component", "Create component"));
				string file = System.IO.Path.GetTempFileName();
				w.Save(file);
				// After opening, AllParts holds 2 parts, not 4: the loaded scene replaces the
				// drawn one, so the checks below read loaded objects.
				w.Open(file);
				Assert.Equal(2, w.Components.Count);
				// The world component's reference resolves to the loaded component object itself.
				Assert.Same(w.Components[1], w.Components[0].componentReferences.Single().Component);
				Part[] parts = w.AllParts.ToArray();
				Assert.Equal(2, parts.Length);
				Assert.Equal(2, parts[0].silhouettes.Count);
				Assert.True(parts[0].part3D.vh.Facets.Count > 6);
				// Silhouettes point back to their part after loading.
				Assert.Same(parts[0], parts[0].silhouettes[0].part);
				Assert.Equal(Matrix4x4.SIDE_VIEW, parts[0].silhouettes[1].projection);
				Assert.Equal(new Vector2(50, 50), parts[0].silhouettes[0].spline.handles[2].position);
				Assert.Equal(Spline.SmoothingType.Smooth, parts[0].silhouettes[0].spline.handles[2].smoothingType);
				Assert.Equal(Part.Type.Subtraction, parts[1].type);
				Assert.Equal(parts[0].ID, parts[1].targetId);
			});
		}

		[Fact]
		public void DraggingAnEdgeMovesTheWholeOutline()
		{
			Ui.Run(w =>
			{
				Ui.Square(w, 0, -50, -50, 100);
				w.toolRadioButtons[w.pointerTool].Checked = true;
				// The press lands midway along the bottom edge, so the drag of (20, 20) moves
				// every handle by that much: (−50, −50) to (−30, −30) and so on.
				Ui.Drag(w.editors[0], 0, -50, 20, -30);
				Spline spline = w.AllParts.Single().silhouettes.Single().spline;
				Assert.Equal(new[] { new Vector2(-30, -30), new Vector2(70, -30), new Vector2(70, 70), new Vector2(-30, 70) }, spline.handles.Select(h => h.position));
			});
		}

		[Fact]
		public void TransformBoxCornerScalesTheOutline()
		{
			Ui.Run(w =>
			{
				Ui.Square(w, 0, -50, -50, 100);
				w.toolRadioButtons[w.moveScaleTool].Checked = true;
				// Dragging the corner (50, 50) to (150, 150) while the opposite corner stays at
				// (−50, −50) scales the 100 square to 200.
				Ui.Drag(w.editors[0], 50, 50, 150, 150);
				BoundingBox2 box = w.AllParts.Single().silhouettes.Single().spline.SmoothPolygon.BoundingBox;
				Assert.Equal(new Vector2(-50, -50), box.min);
				Assert.Equal(new Vector2(150, 150), box.max);
				// dragged away and back, the box comes back
				Ui.Move(w.editors[0], 150, 150);
				w.editors[0].input.LmbState = true;
				Ui.Move(w.editors[0], 200, 200);
				Ui.Move(w.editors[0], 150, 150);
				w.editors[0].input.LmbState = false;
				box = w.AllParts.Single().silhouettes.Single().spline.SmoothPolygon.BoundingBox;
				Assert.Equal(new Vector2(150, 150), box.max);
			});
		}

		[Fact]
		public void ModelIsBuiltAndSmoothedUntilSettled()
		{
			Ui.Run(w =>
			{
				Ui.Square(w, 0, -50, -50, 100);
				Part part = w.AllParts.Single();
				Ui.Menu(w, "Part", "Smoothing type", "fullSmoothing");
				DateTime end = DateTime.Now.AddSeconds(30);
				// Update returns true while work remains; the loop pumps messages between steps
				// and gives up after 30 seconds.
				while (part.Update() && DateTime.Now < end)
					Application.DoEvents();
				Assert.False(part.Update());
				// A vertex at the corner (50, 50, 50) would sum to 150; staying under 149 shows
				// full smoothing has pulled the corners in.
				Assert.True(part.part3D.smoothedVh.Vertices.Max(v => v.pos.X + v.pos.Y + v.pos.Z) < 149);
			});
		}

		[Fact]
		public void CopyAndPaste()
		{
			Ui.Run(w =>
			{
				// With nothing selected, Copy silhouette reports an Error.
				Assert.Equal("Error;", Ui.CloseDialogs(() => Ui.Menu(w, "Edit", "Copy silhouette")));
				Ui.Square(w, 0, -50, -50, 100);
				Part a = w.AllParts.Single();
				Ui.Menu(w, "Edit", "Copy");
				// Paste adds a new part with its own ID and its own spline, and selects only it.
				Ui.Menu(w, "Edit", "Paste");
				Part b = w.AllParts[1];
				Assert.NotEqual(a.ID, b.ID);
				Assert.Equal(new[] { b }, w.SelectedParts);
				Assert.NotSame(a.silhouettes[0].spline, b.silhouettes[0].spline);
				w.SelectedParts.Clear();
				w.SelectedParts.Add(a);
				// lastEditor picks the view: the silhouette is copied from the front editor and
				// pasted through the side editor, so it arrives with SIDE_VIEW and the model is
				// rebuilt.
				w.lastEditor = 0;
				Ui.Menu(w, "Edit", "Copy silhouette");
				w.SelectedParts.Clear();
				w.SelectedParts.Add(b);
				w.lastEditor = 1;
				Polyhedron model = b.part3D.vh;
				Ui.Menu(w, "Edit", "Paste silhouette");
				Assert.NotSame(model, b.part3D.vh);
				Assert.Equal(2, b.silhouettes.Count);
				Assert.Equal(Matrix4x4.SIDE_VIEW, b.silhouettes[1].projection);
			});
		}

		[Fact]
		public void ComponentsAreCreatedEnteredLeftHiddenAndShown()
		{
			Ui.Run(w =>
			{
				Ui.Square(w, 0, -50, -50, 100);
				// The selected part moves from the world component into the new one, whose
				// instance becomes selected.
				Ui.CloseDialogs(() => Ui.Menu(w, "Component", "Create component"));
				Component component = w.Components[1];
				Assert.Empty(w.Components[0].parts);
				Assert.Single(component.parts);
				Assert.Equal(component, w.SelectedComponentInstances.Single().Component);
				w.toolRadioButtons[w.pointerTool].Checked = true;
				// A double click on the instance's edge enters the component for editing; Leave
				// component returns to the world instance.
				w.editors[0].input.LastClickCount = 2;
				Ui.Press(w.editors[0], 50, 0);
				Assert.Same(component, w.EditingComponentInstance.Component);
				Ui.Menu(w, "Component", "Leave component");
				Assert.Same(w.worldInstance, w.EditingComponentInstance);
				w.editors[0].input.LastClickCount = 1;
				Ui.Press(w.editors[0], 50, 0);
				// Hidden, the selected instance yields no silhouette in the front view; Show all
				// brings one back.
				Ui.Menu(w, "Part", "Hide selected");
				Assert.Empty(w.GenerateSilhouettesInView(Matrix4x4.IDENTITY));
				Ui.Menu(w, "Part", "Show all");
				Assert.Single(w.GenerateSilhouettesInView(Matrix4x4.IDENTITY));
				Ui.Press(w.editors[0], 50, 0);
				Ui.Menu(w, "Edit", "Copy");
				// Copy and paste duplicate the instance; after a fresh selection, a double click
				// enters it and a single click selects inside it, so the last Create component
				// nests a component and leaves one instance selected.
				Ui.Menu(w, "Edit", "Paste");
				Ui.Press(w.editors[0], 300, 300);
				Ui.Press(w.editors[0], 50, 0);
				w.editors[0].input.LastClickCount = 2;
				Ui.Press(w.editors[0], 50, 0);
				w.editors[0].input.LastClickCount = 1;
				Ui.Press(w.editors[0], 50, 0);
				Ui.CloseDialogs(() => Ui.Menu(w, "Component", "Create component"));
				Assert.Single(w.SelectedComponentInstances);
			});
		}

		[Fact]
		public void TutorialShowsItsPageAndLoadsTheCompletedStep()
		{
			string directory = Environment.CurrentDirectory;
			// Points the working directory at the program's project folder, relative to the test
			// output, so relative paths the program opens resolve there; the finally block
			// restores it.
			Environment.CurrentDirectory = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../Sil3D");
			try
			{
				Ui.Run(w =>
				{
					Ui.Menu(w, "Help", "Tutorial");
					TutorialDialog tutorial = Application.OpenForms.OfType<TutorialDialog>().Single();
					// One page, whose text mentions the box to build; its completed step loads a
					// part with two silhouettes.
					Assert.Contains(tutorial.Controls.OfType<Label>(), l => l.Text == "1 / 1");
					Assert.Contains("a box", tutorial.Controls.OfType<RichTextBox>().Single().Text);
					tutorial.Controls.OfType<Button>().Single(b => b.Text == "Load completed step").PerformClick();
					tutorial.Close();
					Assert.Equal(2, w.AllParts.Single().silhouettes.Count);
				});
			}
			finally
			{
				Environment.CurrentDirectory = directory;
			}
		}

		[Fact]
		public void HandlePointerSelectsAndDragsAHandleAndTheModelFollows()
		{
			Ui.Run(w =>
			{
				Ui.Square(w, 0, -50, -50, 100);
				Ui.Square(w, 1, -50, -50, 100);
				w.toolRadioButtons[w.handlePointerTool].Checked = true;
				// The handle pointer clears the selection on empty space and selects the part on a
				// press 2 short of the top edge.
				Ui.Press(w.editors[0], 200, 200);
				Assert.Empty(w.SelectedParts);
				Ui.Press(w.editors[0], 0, 48);
				Part part = w.AllParts.Single();
				Assert.Equal(new[] { part }, w.SelectedParts);
				Ui.Drag(w.editors[0], 50, 50, 80, 80);
				Assert.Contains(part.silhouettes.Single(s => s.projection == Matrix4x4.IDENTITY).spline.handles, h => h.position == new Vector2(80, 80));
				// The corner moves to (80, 80), so the right edge runs from (50, −50) to (80, 80);
				// the side silhouette caps y at 50, where that edge reaches x = 50 + 30 · 100 /
				// 130 ≈ 73.08.
				Assert.Equal(50 + 30 * 100.0 / 130, part.part3D.vh.Vertices.Max(v => v.pos.X), 6);
				// shift-clicking another outline only selects it; dragging then moves no handle
				Ui.Press(w.editors[0], 300, 300);
				Ui.Square(w, 0, 150, -50, 40);
				w.toolRadioButtons[w.handlePointerTool].Checked = true;
				// Shift stays set in a static key table, so it is released right after the drag.
				Ui.Shift(true);
				// The drag starts on the new square's bottom edge, away from its handles.
				Ui.Drag(w.editors[0], 170, -50, 170, -30);
				Ui.Shift(false);
				Assert.Contains(part.silhouettes.Single(s => s.projection == Matrix4x4.IDENTITY).spline.handles, h => h.position == new Vector2(80, 80));
				// Handle 0 of the new square is still its start corner (150, −50).
				Assert.Equal(new Vector2(150, -50), w.AllParts[1].silhouettes.Single().spline.handles[0].position);
			});
		}
	}
}
