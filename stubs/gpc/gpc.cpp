/*
 * Stand-in for the native GPC polygon clipper (gpc_polygon_clip, gpc_polygon_to_tristrip and their
 * frees) that GpcWrapper declares, and for trianglelib's Triangulate that GeometryFuncs declares.
 * Clipping is handed to Clipper (Debian's libpolyclipping), on coordinates scaled by 2^30;
 * triangulation to GLU's tessellator. Inputs are filled even-odd; results are malloc'd.
 * Build: g++ -shared -fPIC -O2 -o libgpc.so gpc.cpp -lpolyclipping -lGLU
 */
#include <polyclipping/clipper.hpp>
#include <GL/glu.h>
#include <cmath>
#include <cstdlib>
#include <deque>
#include <vector>

extern "C" {
typedef enum { GPC_DIFF, GPC_INT, GPC_XOR, GPC_UNION } gpc_op;
typedef struct { double x, y; } gpc_vertex;
typedef struct { int num_vertices; gpc_vertex *vertex; } gpc_vertex_list;
typedef struct { int num_contours; int *hole; gpc_vertex_list *contour; } gpc_polygon;
typedef struct { int num_strips; gpc_vertex_list *strip; } gpc_tristrip;
}

using namespace ClipperLib;

/* A power of two, so scaling is exact; |x| up to ~4e9 stays within Clipper's range. */
static const double SCALE = 1073741824.0;

static Paths ToPaths(const gpc_polygon *p)
{
	Paths paths(p->num_contours);
	for (int c = 0; c < p->num_contours; c++)
		for (int v = 0; v < p->contour[c].num_vertices; v++)
			paths[c].push_back(IntPoint(std::llround(p->contour[c].vertex[v].x * SCALE),
				std::llround(p->contour[c].vertex[v].y * SCALE)));
	return paths;
}

/* Outer contours and their holes, depth first. */
static void Collect(const PolyNode *node, std::vector<const PolyNode *> &out)
{
	for (int i = 0; i < node->ChildCount(); i++)
	{
		out.push_back(node->Childs[i]);
		Collect(node->Childs[i], out);
	}
}

extern "C" void gpc_polygon_clip(gpc_op op, gpc_polygon *subject, gpc_polygon *clip, gpc_polygon *result)
{
	static const ClipType types[] = { ctDifference, ctIntersection, ctXor, ctUnion };
	std::vector<const PolyNode *> nodes;
	PolyTree tree;
	try
	{
		Clipper clipper;
		clipper.AddPaths(ToPaths(subject), ptSubject, true);
		clipper.AddPaths(ToPaths(clip), ptClip, true);
		clipper.Execute(types[op], tree, pftEvenOdd, pftEvenOdd);
		Collect(&tree, nodes);
	}
	catch (...)
	{
		nodes.clear();
	}
	result->num_contours = (int)nodes.size();
	result->hole = (int *)malloc(nodes.size() * sizeof(int) + 1);
	result->contour = (gpc_vertex_list *)malloc(nodes.size() * sizeof(gpc_vertex_list) + 1);
	for (size_t c = 0; c < nodes.size(); c++)
	{
		const Path &path = nodes[c]->Contour;
		result->hole[c] = nodes[c]->IsHole() ? 1 : 0;
		result->contour[c].num_vertices = (int)path.size();
		result->contour[c].vertex = (gpc_vertex *)malloc(path.size() * sizeof(gpc_vertex) + 1);
		for (size_t v = 0; v < path.size(); v++)
		{
			result->contour[c].vertex[v].x = path[v].X / SCALE;
			result->contour[c].vertex[v].y = path[v].Y / SCALE;
		}
	}
}

/* Frees a result of gpc_polygon_clip. */
extern "C" void gpc_free_polygon(gpc_polygon *p)
{
	for (int c = 0; c < p->num_contours; c++)
		free(p->contour[c].vertex);
	free(p->hole);
	free(p->contour);
}

struct TessVertex
{
	GLdouble xyz[3];
	int index;
};

struct Tess
{
	std::deque<TessVertex> vertices; /* a deque keeps the addresses GLU holds */
	std::vector<const TessVertex *> triangles;
};

static void GLAPIENTRY OnVertex(void *vertex, void *tess)
{
	((Tess *)tess)->triangles.push_back((const TessVertex *)vertex);
}

/* Having an edge-flag callback makes GLU give plain triangles only. */
static void GLAPIENTRY OnEdgeFlag(GLboolean, void *)
{
}

/* Where edges cross GLU makes a vertex; it is numbered after the input vertices. */
static void GLAPIENTRY OnCombine(GLdouble coords[3], void *[4], GLfloat[4], void **out, void *tess)
{
	Tess *t = (Tess *)tess;
	TessVertex v = { { coords[0], coords[1], 0 }, (int)t->vertices.size() };
	t->vertices.push_back(v);
	*out = &t->vertices.back();
}

/* Triangulates the contours (odd winding); vertices are numbered in input order. */
static void Tessellate(const gpc_vertex_list *contours, int numContours, Tess &t)
{
	for (int c = 0; c < numContours; c++)
		for (int v = 0; v < contours[c].num_vertices; v++)
		{
			TessVertex tv = { { contours[c].vertex[v].x, contours[c].vertex[v].y, 0 }, (int)t.vertices.size() };
			t.vertices.push_back(tv);
		}
	GLUtesselator *tess = gluNewTess();
	gluTessProperty(tess, GLU_TESS_WINDING_RULE, GLU_TESS_WINDING_ODD);
	gluTessNormal(tess, 0, 0, 1);
	gluTessCallback(tess, GLU_TESS_VERTEX_DATA, (_GLUfuncptr)OnVertex);
	gluTessCallback(tess, GLU_TESS_EDGE_FLAG_DATA, (_GLUfuncptr)OnEdgeFlag);
	gluTessCallback(tess, GLU_TESS_COMBINE_DATA, (_GLUfuncptr)OnCombine);
	gluTessBeginPolygon(tess, &t);
	size_t i = 0;
	for (int c = 0; c < numContours; c++)
	{
		gluTessBeginContour(tess);
		for (int v = 0; v < contours[c].num_vertices; v++, i++)
			gluTessVertex(tess, t.vertices[i].xyz, &t.vertices[i]);
		gluTessEndContour(tess);
	}
	gluTessEndPolygon(tess);
	gluDeleteTess(tess);
	t.triangles.resize(t.triangles.size() / 3 * 3);
}

extern "C" void gpc_polygon_to_tristrip(gpc_polygon *polygon, gpc_tristrip *tristrip)
{
	Tess t;
	Tessellate(polygon->contour, polygon->num_contours, t);
	int n = (int)t.triangles.size() / 3;
	tristrip->num_strips = n;
	tristrip->strip = (gpc_vertex_list *)malloc(n * sizeof(gpc_vertex_list) + 1);
	for (int s = 0; s < n; s++)
	{
		tristrip->strip[s].num_vertices = 3;
		tristrip->strip[s].vertex = (gpc_vertex *)malloc(3 * sizeof(gpc_vertex));
		for (int v = 0; v < 3; v++)
		{
			tristrip->strip[s].vertex[v].x = t.triangles[s * 3 + v]->xyz[0];
			tristrip->strip[s].vertex[v].y = t.triangles[s * 3 + v]->xyz[1];
		}
	}
}

/* Frees a result of gpc_polygon_to_tristrip. */
extern "C" void gpc_free_tristrip(gpc_tristrip *t)
{
	for (int s = 0; s < t->num_strips; s++)
		free(t->strip[s].vertex);
	free(t->strip);
}

/* vertices holds x, y pairs; triangles gets three vertex indices per triangle, for free(). */
extern "C" int Triangulate(int numVertices, double *vertices, int *numTriangles, int **triangles)
{
	gpc_vertex_list contour = { numVertices, (gpc_vertex *)vertices };
	Tess t;
	Tessellate(&contour, 1, t);
	*numTriangles = (int)t.triangles.size() / 3;
	*triangles = (int *)malloc(t.triangles.size() * sizeof(int) + 1);
	for (size_t i = 0; i < t.triangles.size(); i++)
		(*triangles)[i] = t.triangles[i]->index;
	return 0;
}
