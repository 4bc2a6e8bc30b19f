/*
 * A Windows Forms control that draws the model's silhouettes as seen through ProjectionMatrix.
 * Each paint moves the drawing origin to the client centre, then draws the grid, the silhouettes
 * in several passes sorted by depth, the guidelines, the spline handles, the transform box, the
 * segment markers and the guide image. Points move between screen and silhouette space through the
 * shared InputHandler in input, and between silhouette and 3D world space through
 * ProjectionMatrix. Selection, the current tool and silhouette generation all come from
 * Program.window, and input must be assigned before painting, or OnPaint draws nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MelsaTor;

namespace Sil3D
{
public class Sil3DEditorPanel : UserControl
{
	/// <summary>
	/// Width and height in pixels of every handle marker; positions are shifted by half of it
	/// (integer 3) so the marker is centred on its point.
	/// </summary>
	public const int HANDLE_SIZE = 6;

	//=========================================================================

	public MelsaTor.Matrix4x4 ProjectionMatrix = MelsaTor.Matrix4x4.IDENTITY;
	public MelsaTor.Matrix4x4 OriginalProjectionMatrix = MelsaTor.Matrix4x4.IDENTITY;

	/// <summary>
	/// Grid spacing in silhouette units at zoom 1, scaled by a power of two at other zooms; 0 turns
	/// off both snapping and grid drawing.
	/// </summary>
	public int TargetGridSpacing = 10;
	/// <summary>
	/// OnPaint translates the Graphics origin to this point, so drawing coordinates run from
	/// -Width/2 to Width/2; integer division rounds odd sizes down.
	/// </summary>
	public Vector2 Center
	{
		get
		{
			return new Vector2(ClientRectangle.Width / 2, ClientRectangle.Height / 2);
		}
	}

	//=========================================================================
	
	protected override void Dispose(bool disposing)
	{
		// InitializeComponent never creates components, so it can be null here.
		if(disposing && (components != null))
			components.Dispose();
		base.Dispose(disposing);
	}

	#region Windows Form Designer generated code
	
	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		this.deleteButton = new System.Windows.Forms.Button();
		this.loadGuideImageButton = new System.Windows.Forms.Button();
		this.setViewButton = new System.Windows.Forms.Button();
		this.mirrorButton = new System.Windows.Forms.Button();
		this.cancelMirrorButton = new System.Windows.Forms.Button();
		this.SuspendLayout();
		// 
		// deleteButton
		// 
		this.deleteButton.Location = new System.Drawing.Point(0, 0);
		this.deleteButton.Name = "deleteButton";
		this.deleteButton.Size = new System.Drawing.Size(104, 24);
		this.deleteButton.TabIndex = 0;
		this.deleteButton.Text = "Delete silhouette";
		this.deleteButton.UseVisualStyleBackColor = true;
		this.deleteButton.Click += new System.EventHandler(this.deleteButton_Click);
		// 
		// loadGuideImageButton
		// 
		this.loadGuideImageButton.Anchor = System.Windows.Forms.AnchorStyles.Top;
		this.loadGuideImageButton.Location = new System.Drawing.Point(82, 0);
		this.loadGuideImageButton.Name = "loadGuideImageButton";
		this.loadGuideImageButton.Size = new System.Drawing.Size(104, 24);
		this.loadGuideImageButton.TabIndex = 1;
		this.loadGuideImageButton.Text = "Load guide image";
		this.loadGuideImageButton.UseVisualStyleBackColor = true;
		this.loadGuideImageButton.Click += new System.EventHandler(this.loadGuideImageButton_Click);
		// 
		// setViewButton
		// 
		this.setViewButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.setViewButton.Location = new System.Drawing.Point(206, 0);
		this.setViewButton.Name = "setViewButton";
		this.setViewButton.Size = new System.Drawing.Size(64, 24);
		this.setViewButton.TabIndex = 2;
		this.setViewButton.Text = "Set view";
		this.setViewButton.UseVisualStyleBackColor = true;
		this.setViewButton.Click += new System.EventHandler(this.setViewButton_Click);
		// 
		// mirrorButton
		// 
		this.mirrorButton.Location = new System.Drawing.Point(88, 56);
		this.mirrorButton.Name = "mirrorButton";
		this.mirrorButton.Size = new System.Drawing.Size(48, 24);
		this.mirrorButton.TabIndex = 3;
		this.mirrorButton.Text = "Mirror";
		this.mirrorButton.UseVisualStyleBackColor = true;
		this.mirrorButton.Visible = false;
		this.mirrorButton.Click += new System.EventHandler(this.mirrorButton_Click);
		// 
		// cancelMirrorButton
		// 
		this.cancelMirrorButton.Location = new System.Drawing.Point(136, 56);
		this.cancelMirrorButton.Name = "cancelMirrorButton";
		this.cancelMirrorButton.Size = new System.Drawing.Size(24, 24);
		this.cancelMirrorButton.TabIndex = 4;
		this.cancelMirrorButton.Text = "X";
		this.cancelMirrorButton.UseVisualStyleBackColor = true;
		this.cancelMirrorButton.Visible = false;
		this.cancelMirrorButton.Click += new System.EventHandler(this.cancelMirrorButton_Click);
		// 
		// Sil3DEditorPanel
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.Controls.Add(this.cancelMirrorButton);
		this.Controls.Add(this.mirrorButton);
		this.Controls.Add(this.setViewButton);
		this.Controls.Add(this.loadGuideImageButton);
		this.Controls.Add(this.deleteButton);
		this.Name = "Sil3DEditorPanel";
		this.Size = new System.Drawing.Size(269, 129);
		this.ResumeLayout(false);
	}
	
	private System.ComponentModel.IContainer components;
	/// <summary>
	/// Holds the zoom and the screen/silhouette conversions used by every paint; it is assigned
	/// from outside this class.
	/// </summary>
	public InputHandler input;
	private System.Windows.Forms.Button deleteButton;
	private System.Windows.Forms.Button loadGuideImageButton;
	/// <summary>
	/// Null means no guide image; otherwise OnPaint draws it scaled by zoom at 30% opacity.
	/// </summary>
	public System.Drawing.Image guideImage;
	/// <summary>
	/// An empty string means no image is loaded; the guide image button uses it to decide between
	/// loading and clearing.
	/// </summary>
	private string guideImageFilename = "";
	private double guideImageWidth, guideImageHeight;
	private System.Windows.Forms.Button setViewButton;
	private System.Windows.Forms.Button mirrorButton;
	/// <summary>
	/// Set by the X button and cleared whenever the selected parts change.
	/// </summary>
	public bool mirrorButtonCancelled = false;
	private System.Windows.Forms.Button cancelMirrorButton;

	#endregion

	public Sil3DEditorPanel()
	{
		//
		// The InitializeComponent() call is required for Windows Forms designer support.
		//
		InitializeComponent();
		// Double buffering avoids flicker, since each paint redraws every layer from scratch.
		DoubleBuffered = true;
		BackColor = Color.White;
		// The selection handler is attached in Load, which checks for a window first.
		this.Load += new EventHandler(Sil3DEditorPanel_Load);
		this.MouseWheel += new MouseEventHandler(Sil3DEditorPanel_MouseWheel);
		this.MouseEnter += new EventHandler(Sil3DEditorPanel_MouseEnter);
		this.MouseLeave += new EventHandler(Sil3DEditorPanel_MouseLeave);
	}

	void Sil3DEditorPanel_MouseLeave(object sender, EventArgs e)
	{
	}

	void Sil3DEditorPanel_MouseEnter(object sender, EventArgs e)
	{
	}

	void Sil3DEditorPanel_Load(object sender, EventArgs e)
	{
		// The subscription is made only when a main window exists.
		if(Program.window != null) {
			Program.window.SelectedPartsChanged += new SelectedPartsChangedDelegate(window_SelectedPartsChanged);
		}
	}

	void Sil3DEditorPanel_MouseWheel(object sender, MouseEventArgs e)
	{
		// Each wheel event gives one zoom step whatever the size of Delta; a zero Delta does
		// nothing.
		if(e.Delta > 0) {
			Program.window.EditorZoomIn();
		}
		else if(e.Delta < 0)
		{
			Program.window.EditorZoomOut();
		}
	}

	void window_SelectedPartsChanged()
	{
		mirrorButtonCancelled = false;
	}

	/// <summary>
	/// Silhouette space is the 2D world space of input, so both conversions pass straight through
	/// to it.
	/// </summary>
	public Vector2 ScreenSpaceToSilhouetteSpace(Vector2 pos)
	{
		return input.ScreenSpaceToWorldSpace(pos);
	}

	public Vector2 SilhouetteSpaceToScreenSpace(Vector2 pos)
	{
		return input.WorldSpaceToScreenSpace(pos);
	}

	/// <summary>
	/// Maps a 3D point into the silhouette plane with the inverse projection, keeps its 2D part,
	/// then converts that to screen space.
	/// </summary>
	public Vector2 WorldSpaceToScreenSpace(Vector3 pos)
	{
		return input.WorldSpaceToScreenSpace((ProjectionMatrix.Inverse * pos).Vector2);
	}

	/// <summary>
	/// Places the 2D point on the plane z = 0 and applies ProjectionMatrix, the reverse of
	/// WorldSpaceToScreenSpace's mapping.
	/// </summary>
	public Vector3 SilhouetteSpaceToWorldSpace(Vector2 pos)
	{
		return ProjectionMatrix * new Vector3(pos, 0);
	}

	/// <summary>
	/// Picks the power of two, 2^floor or 2^ceil of log2(1/zoom), whose product with zoom is
	/// closest to 1, so the on-screen spacing stays near TargetGridSpacing pixels. For example, at
	/// zoom 0.3 the candidates are 2 and 4, giving 0.6 and 1.2; 1.2 is closer to 1, so the spacing
	/// is 4 × 10 = 40 units, which is 12 pixels. Ties go to the larger scale. It expects a positive
	/// zoom.
	/// </summary>
	public double GetGridSpacingAtZoom(double zoom)
	{
		double inverseZoom = 1 / zoom;
		double pow = Math.Log(inverseZoom, 2);
		double pow1 = Math.Floor(pow);
		double pow2 = Math.Ceiling(pow);
		double scale1 = Math.Pow(2, pow1);
		double scale2 = Math.Pow(2, pow2);
		double totalScale1 = scale1 * zoom;
		double totalScale2 = scale2 * zoom;
		double diff1 = Math.Abs(1 - totalScale1);
		double diff2 = Math.Abs(1 - totalScale2);

		int targetSpacing = TargetGridSpacing;
		double bestSpacing;
		if(diff1 < diff2) {
			bestSpacing = scale1 * targetSpacing;
		}
		else {
			bestSpacing = scale2 * targetSpacing;
		}
		return bestSpacing;
	}

	/// <summary>
	/// Rounds each coordinate to the nearest multiple of the grid now drawn. With spacing 40, (57,
	/// -13) becomes (40, 0). Math.Round sends exact halves to the even multiple, so 20 snaps to 0.
	/// </summary>
	public Vector2 FindNearestGridPoint(Vector2 worldPos)
	{
		if(TargetGridSpacing == 0) {
			return worldPos;
		}
		else {
			double spacing = GetGridSpacingAtZoom(input.Zoom);
			return new Vector2(Math.Round(worldPos.X / spacing) * spacing, Math.Round(worldPos.Y / spacing) * spacing);
		}
	}

	/// <summary>
	/// Returns a box only under the move/scale tool with at least one selected silhouette. It is
	/// the union of the selected silhouettes' smooth polygon bounds, rebuilt from freshly generated
	/// silhouettes on every call, including every paint. Handles are editable only when exactly one
	/// component instance is selected and no selected silhouette belongs to the component instance
	/// being edited.
	/// </summary>
	public TransformBox GenerateTransformBox()
	{
		var silhouettes = Program.window.GenerateSilhouettesInView(ProjectionMatrix);
		bool editable = Program.window.SelectedComponentInstances.Count == 1 && silhouettes.Where(s => s.selected).All(s => s.partInstance.componentInstance != Program.window.EditingComponentInstance);
		if(Program.window.CurrentTool == Program.window.moveScaleTool) {
			if(silhouettes.Count(s => s.selected) > 0) {
				TransformBox transformBox = new TransformBox();
				transformBox.editor = this;
				transformBox.boundingBox = new BoundingBox2();
				foreach(var silhouette in silhouettes.Where(s => s.selected)) {
					transformBox.boundingBox.AddBox(silhouette.spline.SmoothPolygon.BoundingBox);
				}
				transformBox.GenerateHandles(editable);
				return transformBox;
			}
		}
		return null;
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		// Without a window, components or input there is nothing to convert or draw.
		if(Program.window == null || Program.window.Components == null || input == null)
			return;

		// The state is saved so that Restore at the end undoes the centre translation.
		var localState = e.Graphics.Save();
		e.Graphics.TranslateTransform((float)Center.X, (float)Center.Y);
		RenderGrid(e.Graphics);
		Timing.StartTimer("Editor generating silhouettes");
		List<SilhouetteInstance> silhouettes = Program.window.GenerateSilhouettesInView(ProjectionMatrix);
		Timing.StopTimer("Editor generating silhouettes");
		Timing.StartTimer("Editor rendering");
		// Sorted by ascending depth, so silhouettes with greater depth are painted over the
		// others.
		silhouettes = silhouettes.OrderBy(s => s.depth).ToList();
		foreach(var silhouette in silhouettes) {
			// First pass, for unselected silhouettes: fill with the material colour and outline.
			// Hints get a gray outline and no fill.
			if(!silhouette.selected && silhouette.spline.SmoothPolygon != null) {
				Point[] points = silhouette.boundedPolygon.vertices.Select(v => input.WorldSpaceToScreenSpace(v.pos).DrawingPoint).ToArray();
				e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				if(points.Length > 1) {
					if(!silhouette.isHint) {
						MyColor color = silhouette.partInstance.part.Material.diffuse;
						if(!silhouette.selectable)
							color = new MyColor(((color.R + 1) / 2), ((color.G + 1) / 2), ((color.B + 1) / 2), 0.3);
						Brush fillBrush = new SolidBrush(color.SystemDrawingColor);
						e.Graphics.FillPolygon(fillBrush, points);
						fillBrush.Dispose();
					}

					Pen pen = null;
					if(silhouette.selected)
						pen = new Pen(Color.CornflowerBlue, 3);
					else if(silhouette.isHint)
						pen = new Pen(Color.Gray, 1);
					else
						pen = new Pen(Color.Black, 1);

					if(silhouette.spline.Closed) {
						e.Graphics.DrawPolygon(pen, points);
					}
					else {
						// An open spline is drawn edge by edge from each handle's smoothed edges,
						// skipping the last handle, which has no following segment.
						for(var i=0; i<(silhouette.spline.handles.Count-1); i++)
						{ 
							foreach(var edge in silhouette.spline.handles[i].associatedSmoothedEdges) {
								e.Graphics.DrawLine(pen, input.WorldSpaceToScreenSpace(edge.a.pos).DrawingPoint, input.WorldSpaceToScreenSpace(edge.b.pos).DrawingPoint);
							}
						}
					}
					pen.Dispose();
				}
				e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
			}
		}
		// Selected non-hint smooth polygons are filled at alpha 122 (about half). The next pass
		// fills their bounded polygons opaquely, so only the area outside the bounded polygon
		// stays translucent.
		foreach(var silhouette in silhouettes) {
			if(silhouette.selected && silhouette.spline.SmoothPolygon != null && !silhouette.isHint) {
				Point[] points = silhouette.spline.SmoothPolygon.vertices.Select(v => input.WorldSpaceToScreenSpace(v.pos).DrawingPoint).ToArray();
				e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				if(points.Length > 1) {
					Brush fillBrush = new SolidBrush(Color.FromArgb(122, silhouette.partInstance.part.Material.diffuse.SystemDrawingColor));
					e.Graphics.FillPolygon(fillBrush, points);
					fillBrush.Dispose();
				}
			}
		}
		foreach(var silhouette in silhouettes) {
			if(silhouette.selected && silhouette.spline.SmoothPolygon != null && !silhouette.isHint) {
				Point[] points = silhouette.boundedPolygon.vertices.Select(v => input.WorldSpaceToScreenSpace(v.pos).DrawingPoint).ToArray();
				e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				if(points.Length > 1) {
					Brush fillBrush = new SolidBrush(silhouette.partInstance.part.Material.diffuse.SystemDrawingColor);
					e.Graphics.FillPolygon(fillBrush, points);
					fillBrush.Dispose();
				}
			}
		}
		// Dashed outlines (5 on, 5 off) of unselected smooth polygons are drawn after the selected
		// fills, so shapes underneath stay visible through them.
		foreach(var silhouette in silhouettes) {
			if(!silhouette.selected && silhouette.spline.SmoothPolygon != null) {
				Point[] points = silhouette.spline.SmoothPolygon.vertices.Select(v => input.WorldSpaceToScreenSpace(v.pos).DrawingPoint).ToArray();
				e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				if(points.Length > 1) {
					Pen pen;
					if(silhouette.isHint)
						pen = new Pen(Color.Gray);
					else
						pen = new Pen(Color.Black);
					pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
					pen.DashPattern = new float[]{5,5};
					if(silhouette.spline.Closed) {
						e.Graphics.DrawPolygon(pen, points);
					}
					else {
						for(var i=0; i<(silhouette.spline.handles.Count-1); i++) {
							foreach(var edge in silhouette.spline.handles[i].associatedSmoothedEdges) {
								e.Graphics.DrawLine(pen, input.WorldSpaceToScreenSpace(edge.a.pos).DrawingPoint, input.WorldSpaceToScreenSpace(edge.b.pos).DrawingPoint);
							}
						}
					}
					pen.Dispose();
				}
				e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
			}
		}
		foreach(var silhouette in silhouettes) {
			if(silhouette.selected && silhouette.spline.SmoothPolygon != null && silhouette.isHint) {
				var spline = silhouette.spline;
				Point[] points = spline.SmoothPolygon.vertices.Select(v => input.WorldSpaceToScreenSpace(v.pos).DrawingPoint).ToArray();
				e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				if(points.Length > 1) {
					Pen pen = null;
					pen = new Pen(Color.Gray, 1);
					if(spline.Closed) {
						e.Graphics.DrawPolygon(pen, points);
					}
					else {
						for(var i=0; i<(spline.handles.Count-1); i++) {
							foreach(var edge in spline.handles[i].associatedSmoothedEdges) {
								e.Graphics.DrawLine(pen, input.WorldSpaceToScreenSpace(edge.a.pos).DrawingPoint, input.WorldSpaceToScreenSpace(edge.b.pos).DrawingPoint);
							}
						}
					}
					pen.Dispose();
				}
				e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
			}
		}

		// Guidelines are drawn above the fills but below the selection outlines and handles that
		// follow.
		RenderGuidelines(e.Graphics);

		// Selected outlines are drawn in blue, 2 px for hints and 3 px otherwise. Editable ones
		// also get handles: squares for Sharp, circles otherwise, white under the pointer tool and
		// blue under any other tool.
		foreach(var silhouette in silhouettes) {
			if(silhouette.selected && silhouette.spline.SmoothPolygon != null) {
				var spline = silhouette.spline;
				Point[] points = spline.SmoothPolygon.vertices.Select(v => input.WorldSpaceToScreenSpace(v.pos).DrawingPoint).ToArray();
				e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				if(points.Length > 1) {
					Pen pen = null;
					if(silhouette.isHint) {
						pen = new Pen(Color.CornflowerBlue, 2);
					}
					else {
						pen = new Pen(Color.CornflowerBlue, 3);
					}
					if(spline.Closed) {
						e.Graphics.DrawPolygon(pen, points);
					}
					else {
						for(var i=0; i<(spline.handles.Count-1); i++) {
							foreach(var edge in spline.handles[i].associatedSmoothedEdges) {
								e.Graphics.DrawLine(pen, input.WorldSpaceToScreenSpace(edge.a.pos).DrawingPoint, input.WorldSpaceToScreenSpace(edge.b.pos).DrawingPoint);
							}
						}
					}
					pen.Dispose();
				}
				e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

				if(silhouette.editable) {
					foreach(var handle in spline.handles) {
						var screenPos = input.WorldSpaceToScreenSpace(handle.position).Point2 - new Point2(HANDLE_SIZE/2,HANDLE_SIZE/2);
						Rectangle rect = new Rectangle(screenPos.Point, new Size(HANDLE_SIZE, HANDLE_SIZE));
						if(Program.window.CurrentTool == Program.window.pointerTool) {
							if(handle.smoothingType == Spline.SmoothingType.Sharp) {
								e.Graphics.FillRectangle(Brushes.White, rect);
								e.Graphics.DrawRectangle(Pens.Black, rect);
							}
							else {
								e.Graphics.FillEllipse(Brushes.White, rect);
								e.Graphics.DrawEllipse(Pens.Black, rect);
							}
						}
						else {
							if(handle.smoothingType == Spline.SmoothingType.Sharp) {
								e.Graphics.FillRectangle(Brushes.CornflowerBlue, rect);
								e.Graphics.DrawRectangle(Pens.Black, rect);
							}
							else {
								e.Graphics.FillEllipse(Brushes.CornflowerBlue, rect);
								e.Graphics.DrawEllipse(Pens.Black, rect);
							}
						}
					}
				}
			}
		}

		#region Control key stuff
		bool mirrorButtonActive = false;
		if(!mirrorButtonActive) {
			mirrorButton.Visible = false;
			cancelMirrorButton.Visible = false;
		}
		#endregion

		var transformBox = GenerateTransformBox();
		if(transformBox != null) {
			Pen pen = new Pen(Color.CornflowerBlue, 2);
			var boundingRect = new BoundingBox2(transformBox.boundingBox);
			// The two corners are converted separately, because the box is stored in silhouette
			// units.
			boundingRect.min = SilhouetteSpaceToScreenSpace(boundingRect.min);
			boundingRect.max = SilhouetteSpaceToScreenSpace(boundingRect.max);
			e.Graphics.DrawRectangle(pen, boundingRect.DrawingRectangle);
			pen.Dispose();

			foreach(var handle in transformBox.Handles) {
				var pos = handle.pos;
				pos = SilhouetteSpaceToScreenSpace(pos);
				var screenPos = pos - new Vector2(HANDLE_SIZE/2, HANDLE_SIZE/2);
				Rectangle rect = new Rectangle(screenPos.DrawingPoint, new Size(HANDLE_SIZE, HANDLE_SIZE));
				e.Graphics.FillRectangle(Brushes.White, rect);
				e.Graphics.DrawRectangle(Pens.Black, rect);
			}
		}

		// The comparison needs Ctrl alone; Ctrl with Shift does not qualify. A closed spline has
		// one segment per handle, an open one has one fewer.
		if(Program.window.CurrentTool == Program.window.pointerTool && ModifierKeys == Keys.Control) {
			foreach(var silhouette in silhouettes) {
				if(silhouette.selected && silhouette.editable) {
					var numSegments = silhouette.spline.handles.Count;
					if(!silhouette.spline.Closed)
						numSegments--;
					for(var i=0; i<numSegments; i++)
					{
						var handle = silhouette.spline.handles[i];

						var numEdges = handle.associatedSmoothedEdges.Count;
						// The marker sits at the centre of the middle smoothed edge of the
						// segment; with 5 edges that is index 2. Each handle needs at least one
						// edge here.
						var midEdgeIndex = numEdges / 2;
						var midEdgePoint = handle.associatedSmoothedEdges[midEdgeIndex].LineSegment2.Center;
						Pen pen = new Pen(Color.CornflowerBlue, 1);
						// A square marks a Sharp segment and a circle a Smooth one; other types
						// get no marker.
						if(handle.segmentToNextHandleSmoothingType == Spline.SmoothingType.Sharp) {
							var screenPos = SilhouetteSpaceToScreenSpace(midEdgePoint) - new Vector2(HANDLE_SIZE/2, HANDLE_SIZE/2);
							Rectangle rect = new Rectangle(screenPos.DrawingPoint, new Size(HANDLE_SIZE, HANDLE_SIZE));
							e.Graphics.FillRectangle(Brushes.White, rect);
							e.Graphics.DrawRectangle(pen, rect);
						}
						else if(handle.segmentToNextHandleSmoothingType == Spline.SmoothingType.Smooth) {
							var screenPos = SilhouetteSpaceToScreenSpace(midEdgePoint) - new Vector2(HANDLE_SIZE/2, HANDLE_SIZE/2);
							Rectangle rect = new Rectangle(screenPos.DrawingPoint, new Size(HANDLE_SIZE, HANDLE_SIZE));
							e.Graphics.FillEllipse(Brushes.White, rect);
							e.Graphics.DrawEllipse(pen, rect);
						}
						pen.Dispose();
					}
				}
			}
		}

		if(guideImage != null) {
			var cm = new System.Drawing.Imaging.ColorMatrix();
			// Leaving the identity colour matrix but setting Matrix33 scales only alpha, to 30%.
			cm.Matrix33 = .3f;
			var ia = new System.Drawing.Imaging.ImageAttributes();
			ia.SetColorMatrix(cm, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);
			// The image is centred on the silhouette origin and sized by zoom; being drawn last,
			// it covers everything painted before it.
			var pos = SilhouetteSpaceToScreenSpace(new Vector2(-guideImage.Width/2, -guideImage.Height/2));
			e.Graphics.DrawImage(guideImage, new Rectangle((int)pos.X, (int)pos.Y, (int)(guideImage.Width * input.Zoom), (int)(guideImage.Height * input.Zoom)), 0, 0, guideImage.Width, guideImage.Height, GraphicsUnit.Pixel, ia);
			ia.Dispose();
		}

		e.Graphics.Restore(localState);
		Timing.StopTimer("Editor rendering");
	}

	/// <summary>
	/// For each selected instance of a selected part, the view direction (unit Z through the
	/// projection's rotation) is expressed in the instance's local frame. The part's bounding box
	/// is found along that direction, and its corners are projected to the screen and merged into
	/// bb. Two vertical and two horizontal blue lines then span the control at the box's extents.
	/// Nothing is drawn when no parts are selected.
	/// </summary>
	public void RenderGuidelines(Graphics g)
	{
		if(Program.window.SelectedParts.Count == 0)
			return;
		BoundingBox2 bb = new BoundingBox2();
		foreach(var partInstance in Program.window.worldInstance.GeneratePartInstances()) {
			if(partInstance.selected && Program.window.SelectedParts.Contains(partInstance.part)) {
				var halfspaceTransform = partInstance.Transformation.RotationPart.Inverse * ProjectionMatrix.RotationPart;
				var modelMatrix = partInstance.Transformation;
				var bb3 = partInstance.part.FindBoundingBox((halfspaceTransform * Vector3.UNIT_Z).NormalizedCopy());
				foreach(var corner in bb3.Corners) {
					var worldCorner = modelMatrix * corner;
					var sspos = WorldSpaceToScreenSpace(worldCorner);
					bb.AddPoint(sspos);
				}
			}
		}

		var p1 = bb.min;
		var p2 = bb.max;
		// Min and Max reorder the corners in case the projection has flipped an axis.
		var minX = Math.Min(p1.X, p2.X);
		var maxX = Math.Max(p1.X, p2.X);
		var minY = Math.Min(p1.Y, p2.Y);
		var maxY = Math.Max(p1.Y, p2.Y);

		g.DrawLine(Pens.Blue, (float)minX, (float)(-Height/2), (float)minX, (float)(Height/2));
		g.DrawLine(Pens.Blue, (float)maxX, (float)(-Height/2), (float)maxX, (float)(Height/2));
		g.DrawLine(Pens.Blue, (float)(-Width/2), (float)minY, (float)(Width/2), (float)minY);
		g.DrawLine(Pens.Blue, (float)(-Width/2), (float)maxY, (float)(Width/2), (float)maxY);
	}

	public void RenderGrid(Graphics g)
	{
		// A spacing of 0 (TargetGridSpacing 0) would make the loops below never end, so drawing
		// stops here.
		double gridSpacing = GetGridSpacingAtZoom(input.Zoom);
		if(gridSpacing == 0)
			return;
		BoundingBox2 viewBounds = new BoundingBox2();
		// The screen corners (0,0) and 2 × Center give the visible area in silhouette units.
		viewBounds.min = ScreenSpaceToSilhouetteSpace(Vector2.ZERO);
		viewBounds.max = ScreenSpaceToSilhouetteSpace(2 * Center);
		BoundingBox2 viewBoundsForGrid = new BoundingBox2();
		// The bounds widen outward to whole multiples of the spacing, so lines reach the edges.
		// With spacing 40, -57 becomes -80 and 57 becomes 80.
		viewBoundsForGrid.min.X = Math.Floor(viewBounds.min.X / (gridSpacing)) * (gridSpacing);
		viewBoundsForGrid.min.Y = Math.Floor(viewBounds.min.Y / (gridSpacing)) * (gridSpacing);
		viewBoundsForGrid.max.X = Math.Ceiling(viewBounds.max.X / (gridSpacing)) * (gridSpacing);
		viewBoundsForGrid.max.Y = Math.Ceiling(viewBounds.max.Y / (gridSpacing)) * (gridSpacing);

		for(double x = viewBoundsForGrid.min.X; x <= viewBoundsForGrid.max.X; x += gridSpacing) {
			var pen = Pens.LightGray;
			// The tolerance lets the axis line be found despite rounding error accumulated by
			// repeated addition.
			if(Math.Abs(x) < 0.001)
				pen = Pens.CornflowerBlue;
			var p1 = new Vector2(x, viewBounds.min.Y);
			var p2 = new Vector2(x, viewBounds.max.Y);
			p1 = SilhouetteSpaceToScreenSpace(p1);
			p2 = SilhouetteSpaceToScreenSpace(p2);
			g.DrawLine(pen, p1.DrawingPoint, p2.DrawingPoint);
		}

		for(double y = viewBoundsForGrid.min.Y; y <= viewBoundsForGrid.max.Y; y += gridSpacing) {
			var pen = Pens.LightGray;
			if(Math.Abs(y) < 0.001)
				pen = Pens.CornflowerBlue;
			var p1 = new Vector2(viewBounds.min.X, y);
			var p2 = new Vector2(viewBounds.max.X, y);
			p1 = SilhouetteSpaceToScreenSpace(p1);
			p2 = SilhouetteSpaceToScreenSpace(p2);
			g.DrawLine(pen, p1.DrawingPoint, p2.DrawingPoint);
		}
	}

	void deleteButton_Click(object sender, EventArgs e)
	{
		// Passing null to ReceiveSpline removes the spline of each selected non-hint silhouette.
		// The parts are rebuilt before all views are invalidated, so the repaint shows the new
		// geometry.
		var silhouettes = Program.window.GenerateSilhouettesInView(ProjectionMatrix);
		foreach(var silhouette in silhouettes) {
			if(silhouette.selected && !silhouette.isHint) {
				silhouette.ReceiveSpline(null);
			}
		}
		Program.window.RebuildSelectedParts();
		Program.window.InvalidateAll();
	}

	void loadGuideImageButton_Click(object sender, EventArgs e)
	{
		// The button toggles: with an image set it clears the name and passes the empty name on,
		// which drops the image. A cancelled dialog or a file that is no image leaves everything
		// unchanged.
		if(guideImageFilename != "") {
			guideImageFilename = "";
			loadGuideImageButton.Text = "Load guide image";
			LoadGuideImage(guideImageFilename);
		}
		else {
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Title = "Load guide image";
			ofd.Filter = "Image files|*.jpg;*.png;*.bmp;*.tga;*.gif|All|*.*";
			ofd.RestoreDirectory = true;
			if(ofd.ShowDialog() == DialogResult.OK) {
				try {
					LoadGuideImage(ofd.FileName);
					guideImageFilename = ofd.FileName;
					loadGuideImageButton.Text = "Clear guide image";
				}
				catch(Exception ex) {
					Logging.RecoverableError("Error loading guide image " + ofd.FileName + ": " + ex.Message);
				}
			}
		}
	}

	public void LoadGuideImage(string filename)
	{					
		Image oldImage = guideImage;
		if(filename == "") {
			guideImage = null;
		}
		else {
			// The Bitmap constructor throws if the file is missing or not an image, keeping the
			// old image; the click handler logs the error.
			guideImage = new Bitmap(filename);
		}
		if(oldImage != null)
			oldImage.Dispose();
		Invalidate();
	}

	void setViewButton_Click(object sender, EventArgs e)
	{
		// Hands the transpose of this view's projection to the 3D scene and asks the render box to
		// redraw.
		Program.window.sceneTransformation = ProjectionMatrix.Transpose;
		Program.window.InvalidateRenderBox();
	}

	void cancelMirrorButton_Click(object sender, EventArgs e)
	{
		mirrorButtonCancelled = true;
	}

	void mirrorButton_Click(object sender, EventArgs e)
	{
	}
}
}
