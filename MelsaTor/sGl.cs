/*
 * Wraps fixed-function OpenGL calls from Tao for the rest of the program: DevIL loads image files
 * into GL textures, with a vertically flipped System.Drawing copy and a per-filename cache, and
 * static helpers draw textured quads, 2D polygons with outlines, polyhedra with debug overlays,
 * GLU primitives and lines. Every member is static and shares process-wide state: the DevIL setup
 * flag, the texture cache and two GLU quadrics. Drawing methods issue immediate-mode glBegin/glEnd
 * blocks and switch global GL state such as texturing, lighting and the current colour, often
 * without restoring it, so callers should set what they need before each call. Texture loading
 * creates GL texture objects and so needs a current GL context.
 */
using System;
using Tao.OpenGl;
using Point = System.Drawing.Point;
using System.Collections.Generic;
using Tao.DevIl;
using System.Drawing.Imaging;
using System.Linq;
using Gl = Tao.OpenGl.Gl;
namespace MelsaTor
{
	public class  sGl
	{
		/// <summary>
		/// Cache of TextureInfo keyed by the exact filename string, filled by FindOrLoadTexture;
		/// nothing here removes entries, and two spellings of one path, such as "a/b.png" and
		/// "./a/b.png", load separately.
		/// </summary>
		static Dictionary<string, TextureInfo> loadedTextures = new Dictionary<string, TextureInfo>();
		
		/// <summary>
		/// Discards the Bitmap copy that the full overload builds; only the GL texture name and the
		/// pixel size reach the caller.
		/// </summary>
		public static int LoadTexture(string filename, out Point2 imageSize)
		{
			System.Drawing.Bitmap bmp = null;
			return LoadTexture(filename, out imageSize, out bmp, false);
		}
		
		/// <summary>
		/// InitializeIL and ShutdownIL keep this in step, so DevIL setup runs once per shutdown
		/// cycle.
		/// </summary>
		static bool ilutInitialized = false;
		/// <summary>
		/// Idempotent: the first call initialises IL and ILUT and points ILUT at OpenGL, which
		/// ilutGLBindTexImage in LoadTexture relies on; later calls return at once.
		/// </summary>
		public static void InitializeIL()
		{
			if (!ilutInitialized)
			{
				Il.ilInit();
				Ilut.ilutInit();
				Ilut.ilutRenderer(Tao.DevIl.Ilut.ILUT_OPENGL);
				ilutInitialized = true;
			}
		}
		
		/// <summary>
		/// Shuts DevIL down and clears the flag, so the next texture load reinitialises it; GL
		/// textures already created are not touched.
		/// </summary>
		public static void ShutdownIL()
		{
			if (ilutInitialized)
			{
				Il.ilShutDown();
				ilutInitialized = false;
			}
		}
		
		/// <summary>
		/// Loads an image through DevIL and returns a new OpenGL texture name, also filling the
		/// pixel size and a System.Drawing copy. Steps: create and bind a scratch IL image, load
		/// the file into it, read width and height, copy its pixels into the bitmap, upload the
		/// bound image as a GL texture, then delete the scratch image.
		/// </summary>
		public static int LoadTexture(string filename, out Point2 imageSize, out System.Drawing.Bitmap bmp, bool loadBmp)
		{
			InitializeIL();
			// The report includes the working directory because a relative filename is resolved
			// against it.
			if (!System.IO.File.Exists(filename))
				Logging.RecoverableError($"File does not exist: {filename}\nCurrent directory: {System.IO.Directory.GetCurrentDirectory()}");
		
			int img;
			// The scratch image must be bound so the load, size queries, pixel copy and GL upload
			// below all act on it.
			Il.ilGenImages(1, out img);
			Il.ilBindImage(img);
			bool success = Il.ilLoadImage(filename);
			if (!success)
				Logging.RecoverableError("Error loading image: " + filename);
		
			imageSize = new Point2(Il.ilGetInteger(Il.IL_IMAGE_WIDTH), Il.ilGetInteger(Il.IL_IMAGE_HEIGHT));
			bmp = new System.Drawing.Bitmap(imageSize.X, imageSize.Y);
			// Locks the whole bitmap for writing as 32bpp ARGB, whose in-memory byte order is B,
			// G, R, A; that is why the copy asks DevIL for IL_BGRA bytes.
			BitmapData data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, imageSize.X, imageSize.Y),
			 ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
		
			// Copies one depth slice from (0,0,0) straight into the locked buffer; 32bpp rows
			// carry no padding, so DevIL's tightly packed rows fit it exactly.
			Il.ilCopyPixels(0, 0, 0, imageSize.X, imageSize.Y, 1, Il.IL_BGRA, Il.IL_UNSIGNED_BYTE, data.Scan0);
			bmp.UnlockBits(data);
			// Rotate180FlipX amounts to a vertical flip: the bitmap's row order is reversed from
			// what DevIL copied, while the GL texture below is uploaded from DevIL's unflipped
			// image.
			bmp.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);
		
			// Uploads the still-bound IL image into a new GL texture and returns its name; this
			// must come before ilDeleteImage, and the texture then belongs to the caller.
			int tex = Ilut.ilutGLBindTexImage();
			// glGetError returns the oldest flagged error, which may come from an earlier GL call
			// rather than this upload.
			int error = Gl.glGetError();
			if (error != Gl.GL_NO_ERROR)
				Logging.RecoverableError("Error binding image: " + filename);
		
			// Frees only DevIL's copy of the pixels; the GL texture and the bitmap remain.
			Il.ilDeleteImage(img);
		
			return tex;
		}
		
		/// <summary>
		/// Passes the size field of the new TextureInfo directly as the out target.
		/// </summary>
		public static TextureInfo LoadTexture(string filename)
		{
			var info = new TextureInfo();
			info.id = LoadTexture(filename, out info.size);
			info.filename = filename;
			return info;
		}
		
		public static TextureInfo LoadTexture(string filename, bool loadBmp)
		{
			var info = new TextureInfo();
			info.id = LoadTexture(filename, out info.size, out info.bmp, loadBmp);
			info.filename = filename;
			return info;
		}
		
		/// <summary>
		/// Maps texture (0,0) to rect.min and (1,1) to rect.max, with v rising along y. Binds
		/// nothing and changes no state; the caller must have texturing and a texture set up.
		/// </summary>
		public static void DrawTexturedRectangle(BoundingBox2 rect)
		{
			Gl.glBegin(Gl.GL_QUADS);
			{
				Gl.glTexCoord2d(0, 0);
				Gl.glVertex2d(rect.min.X, rect.min.Y);

				Gl.glTexCoord2d(0, 1);
				Gl.glVertex2d(rect.min.X, rect.max.Y);

				Gl.glTexCoord2d(1, 1);
				Gl.glVertex2d(rect.max.X, rect.max.Y);

				Gl.glTexCoord2d(1, 0);
				Gl.glVertex2d(rect.max.X, rect.min.Y);
			}
			Gl.glEnd();
		}
		
		/// <summary>
		/// Builds the box with BoundingBox2.FromPointAndSize and draws it with v rising along y.
		/// </summary>
		public static void DrawTexturedRectangle(Vector2 pt, Vector2 size)
		{
			var rect = BoundingBox2.FromPointAndSize(pt, size);
			DrawTexturedRectangle(rect);
		}
		
		/// <summary>
		/// Same box, but drawn through DrawTexturedRectangleFlipped so v runs against y.
		/// </summary>
		public static void DrawTexturedRectangleVerticallyFlipped(Vector2 pt, Vector2 size)
		{
			var rect = BoundingBox2.FromPointAndSize(pt, size);
			DrawTexturedRectangleFlipped(rect);
		}
		
		/// <summary>
		/// Anchors the quad at the origin, for use after the modelview matrix has been translated.
		/// </summary>
		public static void DrawTexturedRectangle(Vector2 size)
		{
			DrawTexturedRectangle(Vector2.ZERO, size);
		}
		
		public static void DrawTexturedRectangleVerticallyFlipped(Vector2 size)
		{
			DrawTexturedRectangleVerticallyFlipped(Vector2.ZERO, size);
		}
		
		/// <summary>
		/// White colour lets the default modulate texture environment leave texel colours untinted;
		/// texturing stays enabled and tex stays bound afterwards.
		/// </summary>
		public static void DrawTexturedRectangle(TextureInfo tex, Vector2 pos)
		{
			glColor(System.Drawing.Color.White);
			Gl.glEnable(Gl.GL_TEXTURE_2D);
			Gl.glBindTexture(Gl.GL_TEXTURE_2D, tex.id);
			DrawTexturedRectangle(pos, tex.size.Vector2);
		}
		
		/// <summary>
		/// Draws tex at pixel size so that the texture point pivot lands on pos and the image turns
		/// by angle around it: each vertex v ends at pos + R(angle)(v - pivot). Example: a 64x32
		/// texture with pivot (32,16) turns about its centre. This overload also enables
		/// GL_COLOR_MATERIAL and leaves it on.
		/// </summary>
		public static void DrawTexturedRectangle(TextureInfo tex, Vector2 pos, Angle angle, Vector2 pivot)
		{
			Gl.glEnable(Gl.GL_COLOR_MATERIAL);
			glColor(MyColor.White);
			Gl.glEnable(Gl.GL_TEXTURE_2D);
			Gl.glBindTexture(Gl.GL_TEXTURE_2D, tex.id);
			
			// Push and pop confine the transforms to this quad; GL applies the last one issued
			// first, so the pivot shift happens before the rotation.
			Gl.glPushMatrix();
			glTranslate(pos);
			glRotate(angle);
			glTranslate(-pivot);
			Gl.glBegin(Gl.GL_QUADS);
			{
				Gl.glTexCoord2d(0, 0);
				Gl.glVertex2d(0, 0);

				Gl.glTexCoord2d(0, 1);
				Gl.glVertex2d(0, tex.size.Y);

				Gl.glTexCoord2d(1, 1);
				Gl.glVertex2d(tex.size.X, tex.size.Y);

				Gl.glTexCoord2d(1, 0);
				Gl.glVertex2d(tex.size.X, 0);
			}
			Gl.glEnd();
			Gl.glPopMatrix();
		}
		
		/// <summary>
		/// Moves the anchor back by half the size so the centre sits on pos; a 64x32 texture at
		/// (100,100) starts at (68,84).
		/// </summary>
		public static void DrawCenteredTexturedRectangle(TextureInfo tex, Vector2 pos)
		{
			DrawTexturedRectangle(tex, pos - tex.size.Vector2 / 2);
		}
		
		/// <summary>
		/// Same as the pivot overload with pivot at half the texture size, but without enabling
		/// GL_COLOR_MATERIAL.
		/// </summary>
		public static void DrawCenteredTexturedRotatedRectangle(TextureInfo tex, Vector2 pos, Angle angle)
		{
			glColor(System.Drawing.Color.White);
			Gl.glEnable(Gl.GL_TEXTURE_2D);
			Gl.glBindTexture(Gl.GL_TEXTURE_2D, tex.id);
			Gl.glPushMatrix();
			{
				glTranslate(pos);
				glRotate(angle);
				glTranslate(-tex.size.Vector2 / 2);
				Gl.glBegin(Gl.GL_QUADS);
				{
					Gl.glTexCoord2d(0, 0);
					Gl.glVertex2d(0, 0);

					Gl.glTexCoord2d(0, 1);
					Gl.glVertex2d(0, tex.size.Y);

					Gl.glTexCoord2d(1, 1);
					Gl.glVertex2d(tex.size.X, tex.size.Y);

					Gl.glTexCoord2d(1, 0);
					Gl.glVertex2d(tex.size.X, 0);
				}
				Gl.glEnd();
			}
			Gl.glPopMatrix();
		}
		
		/// <summary>
		/// Swaps the y corners relative to DrawTexturedRectangle: texture (0,0) goes to (min.X,
		/// max.Y), so the image appears mirrored top to bottom with u unchanged.
		/// </summary>
		public static void DrawTexturedRectangleFlipped(BoundingBox2 rect)
		{
			Gl.glBegin(Gl.GL_QUADS);
			{
				Gl.glTexCoord2d(0, 0);
				Gl.glVertex2d(rect.min.X, rect.max.Y);

				Gl.glTexCoord2d(0, 1);
				Gl.glVertex2d(rect.min.X, rect.min.Y);

				Gl.glTexCoord2d(1, 1);
				Gl.glVertex2d(rect.max.X, rect.min.Y);

				Gl.glTexCoord2d(1, 0);
				Gl.glVertex2d(rect.max.X, rect.max.Y);
			}
			Gl.glEnd();
		}

		/// <summary>
		/// Loads on the first request for a filename; later calls with the same string return the
		/// cached TextureInfo and reuse its GL texture.
		/// </summary>
		public static TextureInfo FindOrLoadTexture(string filename)
		{
			if (!loadedTextures.ContainsKey(filename))
				loadedTextures[filename] = LoadTexture(filename);
			return loadedTextures[filename];
		}
		
		/// <summary>
		/// Fill only: a zero line width skips the outline branch.
		/// </summary>
		public static void RenderPolygon(Polygon p, MyColor fillColor)
		{
			RenderPolygon(p, fillColor, 0, MyColor.Transparent);
		}
		
		/// <summary>
		/// Fills from p.tesselatedTriangles as they stand, without tessellating, so triangles must
		/// already exist, then outlines every contour. Leaves texturing and lighting off and colour
		/// material on.
		/// </summary>
		public static void RenderPolygon(Polygon p, MyColor fillColor, double lineWidth, MyColor lineColor)
		{
			// An empty polygon draws nothing and leaves GL state unchanged.
			if (p.vertices.Count == 0)
				return;

			Gl.glDisable(Gl.GL_TEXTURE_2D);
			Gl.glDisable(Gl.GL_LIGHTING);
			Gl.glEnable(Gl.GL_COLOR_MATERIAL);
			// A fully transparent fill colour skips the triangles rather than drawing invisible
			// ones.
			if (fillColor.A > 0)
			{
				Gl.glBegin(Gl.GL_TRIANGLES);
				glColor(fillColor);
				foreach (var tri in p.tesselatedTriangles)
				{
					// Uses only each triangle's first contour and its three corners.
					glVertex(tri.contours[0].V0.pos);
					glVertex(tri.contours[0].V1.pos);
					glVertex(tri.contours[0].V2.pos);
				}
				Gl.glEnd();
			}

			if (lineWidth > 0)
			{
				Gl.glLineWidth((float)lineWidth);
				glColor(lineColor);
				foreach (var contour in p.contours)
				{
					if (contour.vertices.Count > 0)
					{
						// GL_LINES takes independent pairs, so each segment repeats its shared
						// vertex; a closed 4-vertex contour gives 3 pairs from the loop plus the
						// closing pair, 4 segments in all.
						Gl.glBegin(Gl.GL_LINES);
						for (int i = 1; i < contour.vertices.Count; i++)
						{
							glVertex(contour.vertices[i - 1].pos);
							glVertex(contour.vertices[i].pos);
						}
						if (contour.Closed)
						{
							glVertex(contour.LastVertex.pos);
							glVertex(contour.vertices[0].pos);
						}
						Gl.glEnd();
					}
				}
			}
		}

		/// <summary>
		/// Reverses p in place if its first contour is not clockwise, regenerates edges, fills from
		/// the existing tesselatedTriangles and draws the outline as one quad per edge, offset by
		/// half the width along the vertex normals.
		/// </summary>
		public static void RenderPolygonGLOld(Polygon p, double lineWidth, MyColor fillColor, MyColor lineColor)
		{
			if (!p.contours[0].Clockwise)
				p.Reverse();

			p.GenerateEdges();
			if (fillColor.A > 0)
			{
				glColor(fillColor);
				Gl.glBegin(Gl.GL_TRIANGLES);
				foreach (var tri in p.tesselatedTriangles)
				{
					for (int i = 0; i < 3; i++)
					{
						var vertex = tri.contours[0].vertices[i];
						glVertex(vertex.pos);
					}
				}
				Gl.glEnd();
			}

			// draw an outline around the thing
			if (lineWidth > 0)
			{
				glColor(lineColor);
				// An open outline has Count-1 edges and a closed first contour adds the
				// wrap-around edge, so 5 vertices give 4 or 5; the modulo maps the last vertex's
				// neighbour back to index 0.
				int numPoints = p.vertices.Count - 1;
				if (p.contours[0].Closed)
					numPoints++;
				Gl.glBegin(Gl.GL_QUADS);
				for (int i = 0; i < numPoints; i++)
				{
					var v1 = p.vertices[i].pos;
					var v2 = p.vertices[(i + 1) % p.vertices.Count].pos;
					var normal = p.vertices[i].Normal;
					var normal2 = p.vertices[(i + 1) % p.vertices.Count].Normal;

					// With lineWidth 4 each band spans 2 units on either side of the path, bent at
					// each end by that vertex's normal so neighbouring bands meet along the
					// normals.
					glVertex(v1 + normal * lineWidth / 2);
					glVertex(v2 + normal2 * lineWidth / 2);
					glVertex(v2 - normal2 * lineWidth / 2);
					glVertex(v1 - normal * lineWidth / 2);
				}
				Gl.glEnd();
			}
		}

		/// <summary>
		/// Like RenderPolygonGLOld, but re-tessellates with TesselateFast on every call and emits
		/// each outline band as two triangles under polygon smoothing.
		/// </summary>
		public static void RenderPolygonGL(Polygon p, double lineWidth, MyColor fillColor, MyColor lineColor)
		{
			if (!p.contours[0].Clockwise)
				p.Reverse();
			p.GenerateEdges();
			p.TesselateFast();
			if (fillColor.A > 0)
			{
				glColor(fillColor);
				Gl.glBegin(Gl.GL_TRIANGLES);
				foreach (var tri in p.tesselatedTriangles)
				{
					for (int i = 0; i < 3; i++)
					{
						var vertex = tri.contours[0].vertices[i];
						glVertex(vertex.pos);
					}
				}
				Gl.glEnd();
			}

			// draw an outline around the thing
			if (lineWidth > 0)
			{
				glColor(lineColor);
				int numPoints = p.vertices.Count - 1;
				if (p.contours[0].Closed)
					numPoints++;
				// Polygon smoothing is on only for the outline and switched off after glEnd.
				Gl.glEnable(Gl.GL_POLYGON_SMOOTH);
				Gl.glHint(Gl.GL_POLYGON_SMOOTH_HINT, Gl.GL_NICEST);
				Gl.glBegin(Gl.GL_TRIANGLES);
				for (int i = 0; i < numPoints; i++)
				{
					var v1 = p.vertices[i].pos;
					var v2 = p.vertices[(i + 1) % p.vertices.Count].pos;
					var normal = p.vertices[i].Normal;
					var normal2 = p.vertices[(i + 1) % p.vertices.Count].Normal;

					// The band v1+, v2+, v2-, v1- is split along the v2+ to v1- diagonal into two
					// triangles sharing that edge.
					glVertex(v1 + normal * lineWidth / 2);
					glVertex(v2 + normal2 * lineWidth / 2);
					glVertex(v1 - normal * lineWidth / 2);

					glVertex(v1 - normal * lineWidth / 2);
					glVertex(v2 + normal2 * lineWidth / 2);
					glVertex(v2 - normal2 * lineWidth / 2);
				}
				Gl.glEnd();
				Gl.glDisable(Gl.GL_POLYGON_SMOOTH);
			}
		}

		/// <summary>
		/// Tessellates with Tesselate instead of TesselateFast and, when an outline is drawn, pulls
		/// fill corners inward so the fill stops at the band's inner edge instead of lying under
		/// the whole band.
		/// </summary>
		public static void RenderPolygonGLCareful(Polygon p, double lineWidth, MyColor fillColor, MyColor lineColor)
		{
			if (!p.contours[0].Clockwise)
				p.Reverse();
			p.GenerateEdges();
			p.Tesselate();
			if (fillColor.A > 0)
			{
				glColor(fillColor);
				Gl.glBegin(Gl.GL_TRIANGLES);
				foreach (var tri in p.tesselatedTriangles)
				{
					for (int i = 0; i < 3; i++)
					{
						var triVertex = tri.contours[0].vertices[i];
						if (lineWidth > 0)
						{
							// Matches by exact position with a linear scan, so cost grows with
							// triangles times vertices; triangle corners with no equal polygon
							// vertex keep their position.
							var foundVertex = p.vertices.FirstOrDefault(vert => vert.pos == triVertex.pos);
							if (foundVertex == null)
							{
								glVertex(triVertex.pos);
							}
							else
								glVertex(triVertex.pos - foundVertex.Normal * (lineWidth / 2));
						}
						else
							glVertex(triVertex.pos);
					}
				}
				Gl.glEnd();
			}

			// draw an outline around the thing
			if (lineWidth > 0)
			{
				glColor(lineColor);
				int numPoints = p.vertices.Count - 1;
				if (p.contours[0].Closed)
					numPoints++;
				Gl.glEnable(Gl.GL_POLYGON_SMOOTH);
				Gl.glHint(Gl.GL_POLYGON_SMOOTH_HINT, Gl.GL_NICEST);
				Gl.glBegin(Gl.GL_TRIANGLES);
				for (int i = 0; i < numPoints; i++)
				{
					var v1 = p.vertices[i].pos;
					var v2 = p.vertices[(i + 1) % p.vertices.Count].pos;
					var normal = p.vertices[i].Normal;
					var normal2 = p.vertices[(i + 1) % p.vertices.Count].Normal;

					glVertex(v1 + normal * lineWidth / 2);
					glVertex(v2 + normal2 * lineWidth / 2);
					glVertex(v1 - normal * lineWidth / 2);

					glVertex(v1 - normal * lineWidth / 2);
					glVertex(v2 + normal2 * lineWidth / 2);
					glVertex(v2 - normal2 * lineWidth / 2);
				}
				Gl.glEnd();
				Gl.glDisable(Gl.GL_POLYGON_SMOOTH);
			}
		}

		/// <summary>
		/// For callers that have already tessellated: edges are generated only if none exist, and
		/// no tessellation runs.
		/// </summary>
		public static void RenderPolygonGL(Polygon p, double lineWidth, MyColor fillColor, MyColor lineColor, float factor, float bias)
		{
			if (!p.contours[0].Clockwise)
				p.Reverse();
			if (p.edges.Count == 0)
				p.GenerateEdges();
			if (fillColor.A > 0)
			{
				glColor(fillColor);
				Gl.glBegin(Gl.GL_TRIANGLES);
				foreach (var tri in p.tesselatedTriangles)
				{
					for (int i = 0; i < 3; i++)
					{
						var vertex = tri.contours[0].vertices[i];
						glVertex(vertex.pos);
					}
				}
				Gl.glEnd();
			}

			// draw an outline around the thing
			if (lineWidth > 0)
			{
				glColor(lineColor);
				int numPoints = p.vertices.Count - 1;
				if (p.contours[0].Closed)
					numPoints++;
				// The offset acts only while GL_POLYGON_OFFSET_FILL is enabled, which this method
				// does not switch; its units term is bias lowered by 3, and it stays set after
				// return.
				Gl.glPolygonOffset(factor, bias - 3);
				Gl.glBegin(Gl.GL_QUADS);
				for (int i = 0; i < numPoints; i++)
				{
					var v1 = p.vertices[i].pos;
					var v2 = p.vertices[(i + 1) % p.vertices.Count].pos;
					var normal = p.vertices[i].Normal;
					var normal2 = p.vertices[(i + 1) % p.vertices.Count].Normal;

					glVertex(v1 + normal * lineWidth / 2);
					glVertex(v2 + normal2 * lineWidth / 2);
					glVertex(v2 - normal2 * lineWidth / 2);
					glVertex(v1 - normal * lineWidth / 2);
				}
				Gl.glEnd();
			}
		}
		
		/// <summary>
		/// Draws a polyhedron in passes: lit facets, opaque ones first and transparent ones after,
		/// then optional overlays for normals, edges, triangle wireframes, vertices and rim edges.
		/// debugMode forces the facet pass with blending on, depth test and culling off and
		/// quarter-alpha material colours.
		/// </summary>
		public static void RenderPolyhedron(Polyhedron p, MyColor color, bool drawEdges, bool drawPoints, bool drawFacets, bool drawNormals, bool drawRims, bool drawTriangles, bool debugMode)
		{
			// A fixed seed makes the random debug colours repeat identically on every call.
			Random random = new Random(9999);
			if (drawFacets || debugMode)
			{
				// Pushes facets back by 3 units while polygon offset fill is enabled, keeping
				// later line overlays in front of coplanar faces.
				Gl.glPolygonOffset(0f, 3f);
				if (debugMode)
				{
					Gl.glDisable(Gl.GL_DEPTH_TEST);
					Gl.glEnable(Gl.GL_BLEND);
					Gl.glDisable(Gl.GL_CULL_FACE);
					Gl.glEnable(Gl.GL_LIGHTING);
					color.A = .25;
					Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_EMISSION, new float[4]);
					Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_AMBIENT, new float[] { (float)color.R, (float)color.G, (float)color.B, (float)color.A });
					Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_DIFFUSE, new float[] { (float)color.R, (float)color.G, (float)color.B, (float)color.A });
					Gl.glColor4d(.5, .5, .5, .25);
					Gl.glDisable(Gl.GL_DEPTH_TEST);
				}
				else
				{
					Gl.glEnable(Gl.GL_LIGHTING);
					Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_EMISSION, new float[4]);
					Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_AMBIENT, new float[] { (float)color.R, (float)color.G, (float)color.B, (float)color.A });
					Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_DIFFUSE, new float[] { (float)color.R, (float)color.G, (float)color.B, (float)color.A });
					Gl.glColor4d(1, 1, 1, 1);
				}

				var transparentFacets = new List<Facet>();
				foreach (var facet in p.Facets)
				{
					// Facets without a material are skipped in both passes.
					if (facet.material == null)
						continue;
					// Transparent facets are held back and drawn after all opaque ones, so
					// blending draws them over what is already there.
					if (facet.material.Transparent)
					{
						transparentFacets.Add(facet);
						continue;
					}
					// The random offset is replaced by zero, so vertices are drawn where they are,
					// but the NextDouble call still advances the seeded generator and so shifts
					// the debug colours that follow.
					Vector3 PLANE_TRANSLATION = new Vector3(0, -random.NextDouble() * 30, 0);
					PLANE_TRANSLATION = Vector3.ZERO;
					glNormal(facet.Normal);
					if (facet.material != null)
					{
						// The facet's diffuse colour overrides the polyhedron colour set above,
						// serving as both ambient and diffuse with no emission.
						Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_EMISSION, new float[4]);
						Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_AMBIENT, new float[] { (float)facet.material.diffuse.R, (float)facet.material.diffuse.G, (float)facet.material.diffuse.B, (float)facet.material.diffuse.A });
						Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_DIFFUSE, new float[] { (float)facet.material.diffuse.R, (float)facet.material.diffuse.G, (float)facet.material.diffuse.B, (float)facet.material.diffuse.A });
					}
					if (debugMode)
						Gl.glColor4d(random.NextDouble(), random.NextDouble(), random.NextDouble(), .5);
					// Texturing is switched per facet; no texture is bound here, so whichever is
					// currently bound gets used.
					if (facet.material.texture == null)
						Gl.glDisable(Gl.GL_TEXTURE_2D);
					else
						Gl.glEnable(Gl.GL_TEXTURE_2D);
					Gl.glBegin(Gl.GL_TRIANGLES);
					foreach (var tri in facet.tesselatedTriangles)
					{
						// Tessellated pieces without exactly three vertices are skipped.
						if (tri.contours[0].Vertices.Count == 3)
						{
							for (int i = 0; i < 3; i++)
							{
								// With vertex normals on, each corner's normal replaces the facet
								// normal for smooth shading.
								if (p.useVertexNormals)
									glNormal(tri.contours[0].Vertices[i].Normal);
								if (facet.material.texture != null)
								{
									// Projects the corner into the facet's plane, multiplies by
									// textureScale and divides by texture pixel size; a point at
									// facet coordinate (128,64) with scale 1 on a 256x256 texture
									// gets (0.5,0.25). The matrix is rebuilt for every corner.
									var matrix = facet.GenerateProjectionIntoFacetSpace();
									var texPt = (matrix * tri.contours[0].Vertices[i].pos).Vector2 * facet.material.textureScale / facet.material.texture.size.Vector2;
									glTexCoords(texPt);
								}
								glVertex(tri.contours[0].Vertices[i].pos + PLANE_TRANSLATION);
							}
						}
					}
					Gl.glEnd();
				}
				// Transparent facets get no texture coordinates, and GL_TEXTURE_2D stays as the
				// last opaque facet left it.
				foreach (var facet in transparentFacets)
				{
					Vector3 PLANE_TRANSLATION = new Vector3(0, -random.NextDouble() * 30, 0);
					PLANE_TRANSLATION = Vector3.ZERO;
					glNormal(facet.Normal);
					if (facet.material != null)
					{
						Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_EMISSION, new float[4]);
						Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_AMBIENT, new float[] { (float)facet.material.diffuse.R, (float)facet.material.diffuse.G, (float)facet.material.diffuse.B, (float)facet.material.diffuse.A });
						Gl.glMaterialfv(Gl.GL_FRONT_AND_BACK, Gl.GL_DIFFUSE, new float[] { (float)facet.material.diffuse.R, (float)facet.material.diffuse.G, (float)facet.material.diffuse.B, (float)facet.material.diffuse.A });
					}
					if (debugMode)
						Gl.glColor4d(random.NextDouble(), random.NextDouble(), random.NextDouble(), .5);
					Gl.glBegin(Gl.GL_TRIANGLES);
					foreach (var tri in facet.tesselatedTriangles)
					{
						if (tri.contours[0].Vertices.Count == 3)
						{
							for (int i = 0; i < 3; i++)
							{
								if (p.useVertexNormals)
									glNormal(tri.contours[0].Vertices[i].Normal);
								glVertex(tri.contours[0].Vertices[i].pos + PLANE_TRANSLATION);
							}
						}
					}
					Gl.glEnd();
				}

				// Restores depth testing and turns lighting and the polygon offset off; blending
				// and culling changed in debug mode are left as they are.
				if (debugMode)
					Gl.glEnable(Gl.GL_DEPTH_TEST);
				Gl.glDisable(Gl.GL_LIGHTING);
				Gl.glPolygonOffset(0, 0);
			}

			// Green normals of length 5 from each facet's centre of mass, plus each tessellated
			// triangle's normal when triangles are drawn, all in one GL_LINES block.
			if (drawNormals)
			{
				Gl.glColor3d(0, 1, 0);
				Gl.glLineWidth(3f);
				Gl.glBegin(Gl.GL_LINES);
				foreach (var facet in p.Facets)
				{
					Vector3 center = facet.CenterOfMass;
					glVertex(center);
					glVertex(center + facet.Normal * 5);
				}
				if (drawTriangles)
				{
					foreach (var facet in p.Facets)
						foreach (var tri in facet.tesselatedTriangles)
						{
							Vector3 center = tri.CenterOfMass;
							glVertex(center);
							glVertex(center + tri.Normal * 5);
						}
				}
				Gl.glEnd();
			}
			// From here only the explicit flags decide the remaining overlays.
			debugMode = false;

			if (drawEdges || debugMode)
			{
				glColor(new MyColor(System.Drawing.Color.Black));
				Gl.glLineWidth(2f);
				Gl.glBegin(Gl.GL_LINES);
				foreach (var edge in p.Edges)
				{
					Vector3 cushion = Vector3.ZERO;
					glVertex(edge.a.pos + cushion);
					glVertex(edge.b.pos + cushion);
				}
				Gl.glEnd();
			}
			// Wireframe of tessellated triangles: three vertex pairs per triangle, one per side.
			if (drawTriangles)
			{
				glColor(new MyColor(System.Drawing.Color.CornflowerBlue));
				Gl.glLineWidth(2f);
				Gl.glBegin(Gl.GL_LINES);
				foreach (var facet in p.Facets)
					foreach (var tri in facet.tesselatedTriangles)
						if (tri.Vertices.Count == 3)
						{
							glVertex(tri.Vertices[0].pos);
							glVertex(tri.Vertices[1].pos);
							glVertex(tri.Vertices[1].pos);
							glVertex(tri.Vertices[2].pos);
							glVertex(tri.Vertices[2].pos);
							glVertex(tri.Vertices[0].pos);
						}
				Gl.glEnd();
			}
			// Rim vertices show yellow, others blue; a vertex shared by several facets is drawn
			// once per facet.
			if (drawPoints || debugMode)
			{
				Gl.glPointSize(6f);
				Gl.glBegin(Gl.GL_POINTS);
				foreach (var facet in p.Facets)
					foreach (var vertex in facet.Vertices)
					{
						if (vertex.isRim)
							Gl.glColor3d(1, 1, 0);
						else
							Gl.glColor3d(0, 0, 1);
						glVertex(vertex.pos);
					}
				Gl.glEnd();
			}
			// Draws each triangle side whose two ends are both rim vertices, tracing rims as thick
			// green lines.
			if (drawRims || debugMode)
			{
				glColor(new MyColor(System.Drawing.Color.Green));
				Gl.glLineWidth(6f);
				Gl.glPointSize(15f);
				Gl.glBegin(Gl.GL_LINES);
				foreach (var facet in p.Facets)
					foreach (var tri in facet.tesselatedTriangles)
						for (int i = 0; i < 3; i++)
						{
							var start = tri.Vertices[i];
							var end = tri.Vertices[(i + 1) % 3];
							if (start.isRim && end.isRim)
							{
								Vector3 cushion = Vector3.ZERO;
								glVertex(start.pos + cushion);
								glVertex(end.pos + cushion);
							}
						}
				Gl.glEnd();
			}
		}
		
		/// <summary>
		/// Fixed 3-pixel point; texturing is disabled and stays off.
		/// </summary>
		public static void DrawDot(MyColor color, Vector2 pos)
		{
			Gl.glDisable(Gl.GL_TEXTURE_2D);
			Gl.glPointSize(3);
			glColor(color);
			Gl.glBegin(Gl.GL_POINTS);
			{
				glVertex(pos);
			}
			Gl.glEnd();
		}
		
		/// <summary>
		/// The caller's point size stays in effect for later points.
		/// </summary>
		public static void DrawDot(MyColor color, double size, Vector2 pos)
		{
			Gl.glDisable(Gl.GL_TEXTURE_2D);
			Gl.glPointSize((float)size);
			glColor(color);
			Gl.glBegin(Gl.GL_POINTS);
			{
				glVertex(pos);
			}
			Gl.glEnd();
		}
		
		/// <summary>
		/// Thin adapters from the program's vector, point and colour types to Tao's
		/// double-precision GL entry points.
		/// </summary>
		public static void glVertex(Vector2 vert)
		{
			Gl.glVertex2d(vert.X, vert.Y);
		}

		public static void glVertex(Vector3 vert)
		{
			Gl.glVertex3d(vert.X, vert.Y, vert.Z);
		}

		public static void glVertex(double x, double y)
		{
			Gl.glVertex2d(x, y);
		}

		public static void glNormal(Vector3 n)
		{
			Gl.glNormal3d(n.X, n.Y, n.Z);
		}

		/// <summary>
		/// Integer overload for System.Drawing.Point, sent through glVertex2i.
		/// </summary>
		public static void glVertex(Point point)
		{
			Gl.glVertex2i(point.X, point.Y);
		}

		/// <summary>
		/// Sends all four channels, so MyColor's alpha reaches blending.
		/// </summary>
		public static void glColor(MyColor color)
		{
			Gl.glColor4d(color.R, color.G, color.B, color.A);
		}

		public static void glClearColor(MyColor color)
		{
			Gl.glClearColor((float)color.R, (float)color.G, (float)color.B, (float)color.A);
		}

		/// <summary>
		/// Casts to float, so very large coordinates lose precision beyond about seven significant
		/// digits.
		/// </summary>
		public static void glTranslate(Vector2 pos)
		{
			Gl.glTranslatef((float)pos.X, (float)pos.Y, 0f);
		}

		public static void glTranslate(Vector3 pos)
		{
			Gl.glTranslatef((float)pos.X, (float)pos.Y, (float)pos.Z);
		}

		/// <summary>
		/// Sets only the front material, unlike the FRONT_AND_BACK calls in RenderPolyhedron.
		/// </summary>
		public static void glMaterial(int matName, MyColor color)
		{
			Gl.glMaterialfv(Gl.GL_FRONT, matName, new float[4] { (float)color.R, (float)color.G, (float)color.B, (float)color.A });
		}
		public static void glTexCoords(Vector2 texCoords)
		{
			Gl.glTexCoord2d(texCoords.X, texCoords.Y);
		}

		/// <summary>
		/// Converts radians to degrees (rad * 360 / 2 / pi, so pi/2 becomes 90) and rotates about
		/// the z axis.
		/// </summary>
		public static void glRotate(Angle angle)
		{
			Gl.glRotated(angle.ToRadians() * 360 / 2 / System.Math.PI, 0, 0, 1);
		}
		/// <summary>
		/// OpenGL reads the 16 values column by column; the first index varies fastest here, so
		/// matrix[i, j] lands in row i, column j of the GL matrix.
		/// </summary>
		public static void glMultMatrix(Matrix4x4 matrix)
		{
			Gl.glMultMatrixd(new double[16] { matrix[0, 0], matrix[1, 0], matrix[2, 0], matrix[3, 0],
											matrix[0, 1], matrix[1, 1], matrix[2, 1], matrix[3, 1],
											matrix[0, 2], matrix[1, 2], matrix[2, 2], matrix[3, 2],
											matrix[0, 3], matrix[1, 3], matrix[2, 3], matrix[3, 3] });
		}

		/// <summary>
		/// Reads the current modelview matrix as 16 doubles in OpenGL's column-major order and
		/// passes them unchanged to Matrix4x4.
		/// </summary>
		public static Matrix4x4 GetModelviewMatrix()
		{
			var matrix = new double[16];
			Gl.glGetDoublev(Gl.GL_MODELVIEW_MATRIX, matrix);
			return new Matrix4x4(matrix);
		}
		/// <summary>
		/// Created once at class initialisation and shared by all cylinder and sphere calls, so
		/// settings such as orientation persist between calls.
		/// </summary>
		static Glu.GLUquadric cylinderQuad = Glu.gluNewQuadric();
		static Glu.GLUquadric sphereQuad = Glu.gluNewQuadric();
		/// <summary>
		/// Moves A to the origin, applies the transposed line orientation, then rotates -90 degrees
		/// about x, which carries GLU's +z cylinder axis onto +y; the open tube is |B - A| long
		/// with 15 slices and 5 stacks. Lighting is on during the draw and off after.
		/// </summary>
		public static void Cylinder(Vector3 pointA, Vector3 pointB, double radius)
		{
			Gl.glEnable(Gl.GL_LIGHTING);
			Gl.glPushMatrix();
			glTranslate(pointA);
			glMultMatrix(Orientation.FromLine(pointB - pointA).MatrixForm.Transpose);
			Gl.glRotatef(-90.0f, 1.0f, 0.0f, 0.0f);
			Tao.OpenGl.Glu.gluCylinder(cylinderQuad, radius, radius, (pointB - pointA).Length(), 15, 5);
			Gl.glPopMatrix();
			Gl.glDisable(Gl.GL_LIGHTING);
		}
		/// <summary>
		/// Adds end caps: the base disk at A uses inward orientation so its normals face away from
		/// the tube, then the frame moves |B - A| along the axis and the far disk is drawn with
		/// outward orientation.
		/// </summary>
		public static void ClosedCylinder(Vector3 pointA, Vector3 pointB, double radius)
		{
			Gl.glEnable(Gl.GL_LIGHTING);
			Gl.glPushMatrix();
			glTranslate(pointA);
			glMultMatrix(Orientation.FromLine(pointB - pointA).MatrixForm.Transpose);
			Gl.glRotatef(-90.0f, 1.0f, 0.0f, 0.0f);
			Tao.OpenGl.Glu.gluCylinder(cylinderQuad, radius, radius, (pointB - pointA).Length(), 15, 5);
			Glu.gluQuadricOrientation(cylinderQuad, Glu.GLU_INSIDE);
			Glu.gluDisk(cylinderQuad, 0, radius, 15, 1);
			Gl.glTranslatef(0f, 0f, (float)(pointB - pointA).Length());
			// Restoring GLU_OUTSIDE matters beyond this cap: the quadric is shared, and Cylinder
			// and RoundedCylinder would otherwise draw inward-facing tube normals.
			Glu.gluQuadricOrientation(cylinderQuad, Glu.GLU_OUTSIDE);
			Glu.gluDisk(cylinderQuad, 0, radius, 32, 1);
			Gl.glPopMatrix();
			Gl.glDisable(Gl.GL_LIGHTING);
		}

		/// <summary>
		/// Lit sphere of 10 slices and 10 stacks centred on pos.
		/// </summary>
		public static void Sphere(Vector3 pos, double radius)
		{
			Gl.glEnable(Gl.GL_LIGHTING);
			Gl.glPushMatrix();
			glTranslate(pos);
			Glu.gluSphere(sphereQuad, radius, 10, 10);
			Gl.glPopMatrix();
			Gl.glDisable(Gl.GL_LIGHTING);
		}

		/// <summary>
		/// Tube from A to B with a sphere of the same radius at each end for rounded caps; the
		/// second sphere sits after a translation by the tube length along the local axis.
		/// </summary>
		public static void RoundedCylinder(Vector3 pointA, Vector3 pointB, double radius)
		{
			Gl.glEnable(Gl.GL_LIGHTING);
			Gl.glPushMatrix();
			glTranslate(pointA);
			glMultMatrix(Orientation.FromLine(pointB - pointA).MatrixForm.Transpose);
			Gl.glRotatef(-90.0f, 1.0f, 0.0f, 0.0f);
			Tao.OpenGl.Glu.gluCylinder(cylinderQuad, radius, radius, (pointB - pointA).Length(), 15, 5);
			Glu.gluSphere(sphereQuad, radius, 10, 10);
			Gl.glTranslated(0, 0, (pointB - pointA).Length());
			Glu.gluSphere(sphereQuad, radius, 10, 10);
			Gl.glPopMatrix();
			Gl.glDisable(Gl.GL_LIGHTING);
		}

		/// <summary>
		/// Uses whatever colour, width and texture state is current.
		/// </summary>
		public static void Line(Vector3 a, Vector3 b)
		{
			Gl.glBegin(Gl.GL_LINES);
			glVertex(a);
			glVertex(b);
			Gl.glEnd();
		}

		/// <summary>
		/// Disables texturing first so a bound texture cannot tint the line; texturing stays off.
		/// </summary>
		public static void DrawLine(Vector2 a, Vector2 b)
		{
			Gl.glDisable(Gl.GL_TEXTURE_2D);
			Gl.glBegin(Gl.GL_LINES);
			glVertex(a);
			glVertex(b);
			Gl.glEnd();
		}
		/// <summary>
		/// Sets a colour per vertex; under smooth shading the line blends from aColor to bColor,
		/// and bColor stays current afterwards.
		/// </summary>
		public static void DrawLine(Vector2 a, MyColor aColor, Vector2 b, MyColor bColor)
		{
			Gl.glDisable(Gl.GL_TEXTURE_2D);
			Gl.glBegin(Gl.GL_LINES);
			glColor(aColor);
			glVertex(a);
			glColor(bColor);
			glVertex(b);
			Gl.glEnd();
		}
		/// <summary>
		/// Moves the modelview origin along z by depth.
		/// </summary>
		public static void TranslateDepth(double depth)
		{
			Gl.glTranslated(0, 0, depth);
		}
	}
}
