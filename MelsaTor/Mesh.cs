/*
 * Loads a triangle mesh and its materials from Wavefront OBJ and MTL text files, draws it with
 * legacy OpenGL through the Tao bindings, and writes it back out as an OBJ/MTL pair. LoadObj reads
 * the OBJ file token by token. When it meets an mtllib line it calls LoadMaterials, so that later
 * usemtl lines can look materials up by name. Faces are grouped into Submesh objects that each
 * carry one Material, and corners with equal position and normal share one Vertex. Mesh.RenderGL
 * sets up blending and lighting, has each Submesh emit its triangles, then resets the material and
 * state; Save writes every triangle corner out as its own position, normal and texture coordinate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Globalization;

namespace MelsaTor
{
    /// <summary>
    /// Holds the loaded geometry: a list of submeshes whose triangles point into the shared
    /// vertices list, plus a bounding box grown from every position read.
    /// </summary>
    public class Mesh
    {
        /// <summary>
        /// A submesh is all the continuous faces that share a material.
        /// Many meshes will only have one submesh because all of their
        /// faces share the same material, but if this mesh has multiple
        /// different materials that are all near each other, they'll
        /// need to be split into multiple submeshes.
        /// </summary>
        public class Submesh
        {
            /// <summary>
            /// Triangles drawn with this submesh's material; each triangle also keeps a
            /// back-reference to its submesh.
            /// </summary>
            public List<Triangle> triangles = new List<Triangle>();
            /// <summary>
            /// May be null when no usemtl applied or the name was not found; RenderGL then replaces
            /// it with a light gray material.
            /// </summary>
            public Material material;

            /// <summary>
            /// Expects the lighting, blending and normalize state that Mesh.RenderGL enables
            /// beforehand; called on its own, it only sets material, texture and vertex data. The
            /// alpha argument replaces the material's own alpha in every color it sends.
            /// </summary>
            public void RenderGL(double alpha)
            {
                // The substitute is stored in the field, so it stays on this submesh for later
                // frames and for Save.
                if (material == null)
                    material = new Material { diffuse = new MyColor(Color.LightGray) };

                // Ambient reflectance is taken from the diffuse color rather than from the
                // material's ambient field, so both follow the same RGB.
                sGl.glMaterial(Tao.OpenGl.Gl.GL_AMBIENT,
                               new MyColor(material.diffuse.R,
                               material.diffuse.G,
                               material.diffuse.B,
                               alpha));

                sGl.glMaterial(Tao.OpenGl.Gl.GL_DIFFUSE,
                               new MyColor(material.diffuse.R,
                               material.diffuse.G,
                               material.diffuse.B,
                               alpha));

                // Specular uses the material's specular color, which stays black unless the MTL
                // file gave a Ks line.
                sGl.glMaterial(Tao.OpenGl.Gl.GL_SPECULAR,
                               new MyColor(material.specular.R,
                               material.specular.G,
                               material.specular.B,
                               alpha));

                // Shininess was clamped to 0..128 in LoadMaterials, the range OpenGL accepts for
                // GL_SHININESS.
                Tao.OpenGl.Gl.glMaterialf(Tao.OpenGl.Gl.GL_FRONT,
                                          Tao.OpenGl.Gl.GL_SHININESS,
                                          (float)material.shininess);

                // White with the caller's alpha, so the current color does not tint the lit
                // material.
                sGl.glColor(new MyColor(1, 1, 1, alpha));

                Tao.OpenGl.Gl.glCullFace(Tao.OpenGl.Gl.GL_BACK);
                Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_CULL_FACE);

                Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_CULL_FACE);

                // With a texture the bound image is modulated by the lit color; without one,
                // texturing is switched off so a texture left bound by an earlier submesh is not
                // applied.
                if (material.texture != null)
                {
                    Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_TEXTURE_2D);
                    Tao.OpenGl.Gl.glBindTexture(Tao.OpenGl.Gl.GL_TEXTURE_2D, material.texture.id);
                }
                else
                {
                    Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_TEXTURE_2D);
                }

                // Each corner must set its normal and texture coordinate before glVertex, because
                // glVertex captures the current normal and coordinate at the moment it is called.
                Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_TRIANGLES);
                foreach (Triangle t in triangles)
                {
                    // Y is negated on both normals and positions, which mirrors the mesh across
                    // the XZ plane while keeping each normal matched to its mirrored surface.
                    sGl.glNormal(new Vector3(t.vertices[0].normal.X, -t.vertices[0].normal.Y, t.vertices[0].normal.Z));
                    sGl.glTexCoords(t.texCoords[0]);
                    sGl.glVertex(new Vector3(t.vertices[0].pos.X, -t.vertices[0].pos.Y, t.vertices[0].pos.Z));

                    sGl.glNormal(new Vector3(t.vertices[1].normal.X, -t.vertices[1].normal.Y, t.vertices[1].normal.Z));
                    sGl.glTexCoords(t.texCoords[1]);
                    sGl.glVertex(new Vector3(t.vertices[1].pos.X, -t.vertices[1].pos.Y, t.vertices[1].pos.Z));

                    sGl.glNormal(new Vector3(t.vertices[2].normal.X, -t.vertices[2].normal.Y, t.vertices[2].normal.Z));
                    sGl.glTexCoords(t.texCoords[2]);
                    sGl.glVertex(new Vector3(t.vertices[2].pos.X, -t.vertices[2].pos.Y, t.vertices[2].pos.Z));
                }
                Tao.OpenGl.Gl.glEnd();
            }
        }
        /// <summary>
        /// Filled in file order by LoadObj; Save names groups and materials by their index in this
        /// list.
        /// </summary>
        public List<Submesh> submeshes = new List<Submesh>();

        /// <summary>
        /// Holds the MTL attributes the loader reads. Colors default to black, and textureScale is
        /// not read from the file.
        /// </summary>
        public class Material
        {
            /// <summary>
            /// Diffuse alpha comes from the MTL "d" line; anything below 0.999 counts as
            /// transparent.
            /// </summary>
            public bool Transparent { get { return diffuse.A < 0.999; } }
            public string textureFilename = "";
            public TextureInfo texture;
            public MyColor ambient = MyColor.Black;
            public MyColor diffuse = MyColor.Black;
            public MyColor specular = MyColor.Black;
            public MyColor emissive = MyColor.Black;
            public double shininess = 0;
            public string name = "";
            public double textureScale = 1;

            public Material()
            { }

            /// <summary>
            /// Copies every field and appends " Copy" to the name. The texture is assigned directly
            /// rather than loaded again.
            /// </summary>
            public Material(Material r)
            {
                textureFilename = r.textureFilename;
                texture = r.texture;
                ambient = r.ambient;
                diffuse = r.diffuse;
                specular = r.specular;
                emissive = r.emissive;
                shininess = r.shininess;
                name = r.name + " Copy";
                textureScale = r.textureScale;
            }

            /// <summary>
            /// Compares only diffuse color, texture filename and texture scale; ambient, specular,
            /// emissive, shininess and name are ignored.
            /// </summary>
            public bool Identical(Material r)
            {
                return diffuse == r.diffuse &&
                       textureFilename == r.textureFilename &&
                       textureScale == r.textureScale;
            }
        }

        /// <summary>
        /// Sets up shared state, draws each submesh, then restores white materials and
        /// color-material mode and disables the features it enabled, so later drawing code sees a
        /// known state.
        /// </summary>
        public void RenderGL(double alpha)
        {
            // Blending is on so that alpha values below 1 passed to the submeshes have a visible
            // effect.
            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_BLEND);

            Tao.OpenGl.Gl.glShadeModel(Tao.OpenGl.Gl.GL_SMOOTH);

            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_LIGHTING);

            // GL_NORMALIZE rescales normals to unit length after the modelview transform, so
            // scaled transforms do not brighten or darken the lighting.
            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_NORMALIZE);

            // Color material must be off, or glColor would override the glMaterial calls made by
            // each submesh.
            Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_COLOR_MATERIAL);
            
            foreach(Submesh s in submeshes)
                s.RenderGL(alpha);

            // Resets the material to white after the last submesh so its colors do not carry over
            // into later lit drawing.
            sGl.glMaterial(Tao.OpenGl.Gl.GL_AMBIENT, MyColor.White);
            sGl.glMaterial(Tao.OpenGl.Gl.GL_DIFFUSE, MyColor.White);
            sGl.glMaterial(Tao.OpenGl.Gl.GL_SPECULAR, MyColor.White);

            sGl.glColor(new MyColor(1, 1, 1, 1));

            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_COLOR_MATERIAL);

            Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_BLEND);

            Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_LIGHTING);

            Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_TEXTURE_2D);

            Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_NORMALIZE);

            Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_CULL_FACE);
        }

        /// <summary>
        /// One shared corner; triangles reference the same instance whenever their position and
        /// normal both match.
        /// </summary>
        public class Vertex
        {
            public Vector3 pos;
            public Vector3 normal;
        }

        /// <summary>
        /// Texture coordinates are stored per triangle rather than per Vertex, so a shared vertex
        /// can carry different UVs on either side of a seam.
        /// </summary>
        public class Triangle
        {
            public Mesh.Submesh submesh;
            public Vertex[] vertices = new Vertex[3];
            public Vector2[] texCoords = new Vector2[3];
        }
        
        /// <summary>
        /// Every distinct Vertex created by LoadObj, across all submeshes.
        /// </summary>
        public List<Vertex> vertices = new List<Vertex>();

        /// <summary>
        /// Grown from each scaled "v" position as it is read, including positions that no face
        /// uses.
        /// </summary>
        public BoundingBox3 boundingBox = new BoundingBox3();

        /// <summary>
        /// Returns null if the OBJ file cannot be opened or a referenced material library fails to
        /// load. Positions are multiplied component-wise by scaling before anything else uses them;
        /// normals and texture coordinates are not scaled.
        /// </summary>
        public static Mesh LoadObj(string filename, Vector3 scaling)
        {
            Dictionary<string, Material> materials = new Dictionary<string, Material>();
            
            List<Vector3> pos = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> texCoords = new List<Vector2>();
            // Maps a position to the vertices already made at it, so the face code can look for a
            // vertex with the same normal without scanning all vertices.
            Dictionary<Vector3,List<Vertex>> vertexMap = new Dictionary<Vector3,List<Vertex>>();

            Mesh r = new Mesh();

            Submesh currentMesh = null;

            int triCount = 0;

            //read file
            FileStream fs;
            try { fs = File.Open(filename, FileMode.Open); }
            catch (Exception e)
            {
                Logging.RecoverableError("Error trying to open mesh file " + filename + ": " + e.Message);
                return null;
            }
            StreamReader sr = new StreamReader(fs);
            // Split() with no arguments splits on all whitespace, which also strips a trailing
            // '\r' from Windows line endings.
            string[] file = sr.ReadToEnd().Split('\n');

            // Turns each line into a queue of its non-empty tokens and drops blank lines, so every
            // remaining line has at least its type token to dequeue.
            List<Queue<string>> lines = new List<Queue<string>>(
                (from l in file select new Queue<string>(from s in l.Split() where s.Trim() != "" select s))
                .Where(l => l.Count > 0));

            fs.Close();

            //get path stuff
            string path = Path.GetDirectoryName(filename);

            // Line types not handled below are skipped without error.
            foreach(Queue<string> line in lines)
            {
                //get the type
                string type = line.Dequeue();

                //is it an object decl?
                if(type == "g")
                {
                    //make a new submesh to put faces in
                    if(currentMesh == null || currentMesh.triangles.Count > 0)
                    {
                        // The group name is discarded. A new submesh starts only when the current
                        // one already has faces, so consecutive g lines, or a g before any face,
                        // reuse one empty submesh.
                        line.Clear();
                        currentMesh = new Submesh();
                        r.submeshes.Add(currentMesh);
                    }
                }
                //a material library reference?
                else if(type == "mtllib")
                {
                    //get filename
                    string fn = "";
                    // Rejoins the remaining tokens with single spaces so a library name containing
                    // spaces survives the whitespace split.
                    while(line.Count > 0)
                        fn += line.Dequeue() + " ";

                    fn = fn.Trim();

                    //this means the path is like ./mesh/blah.mtl or something.
                    if(fn[0] == '.')
                        fn = Path.Combine(path, fn);
                    //this means the filename is relative to the mesh filename
                    else
                        fn = Path.Combine(path, fn);

                    //load the materials
                    if(LoadMaterials(fn, materials) == false)
                        return null;
                }
                //use a material?
                else if(type == "usemtl")
                {
                    //get the name of the material and the material object
                    string name = line.Dequeue();
                    Material m;
                    // An unknown name leaves m null; the submesh then renders with the light gray
                    // default.
                    materials.TryGetValue(name, out m);

                    //have to make a new submesh?
                    if(currentMesh == null || currentMesh.material != null)
                    {
                        // A new submesh is needed only if the current one already has a material.
                        // A g followed by usemtl therefore fills in the empty submesh the g just
                        // made.
                        currentMesh = new Submesh();
                        r.submeshes.Add(currentMesh);
                    }
                    currentMesh.material = m;
                }
                //is it a position declaration?
                else if(type == "v")
                {
                    Vector3 v = Vector3.ZERO;
                    v.X = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    v.Y = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    v.Z = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);

                    // Example: "v 1 2 3" with scaling (2,2,2) is stored as (2,4,6).
                    v *= scaling;

                    r.boundingBox.AddPoint(v);

                    pos.Add(v);
                    // Gives each position an empty list of vertices for the face code to search
                    // and fill.
                    vertexMap[v] = new List<Vertex>();
                }
                //is it a normal declaration?
                else if(type == "vn")
                {
                    Vector3 v = Vector3.ZERO;
                    v.X = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    v.Y = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    v.Z = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);

                    normals.Add(v);
                }
                //is it a texture coord declaration?
                else if(type == "vt")
                {
                    Vector2 v = Vector2.ZERO;
                    v.X = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    v.Y = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);

                    texCoords.Add(v);
                }
                //is it a triangle declaration?
                else if(type == "f")
                {
                    //a face of this format is this: v/t/n
                    //there's a space after each v/t/n triple, and there are always three
                    //of them

                    //make the triangle
                    if (currentMesh == null)
                    {
                        currentMesh = new Submesh();
                        r.submeshes.Add(currentMesh);
                    }
                    // Only the first three corners on an f line are read; any further corners stay
                    // unread in the queue.
                    Triangle t = new Triangle();
                    t.submesh = currentMesh;

                    //for each of the three vertices...
                    for(int i = 0; i < 3; i++)
                    {
                        //get the string for this vertex and the indices fo each of the
                        //sub-parts
                        string str = line.Dequeue();
                        // OBJ indices are 1-based. Example: "3/1/2" uses pos[2], texCoords[0] and
                        // normals[1], while "3//2" yields an empty texture field and so ti = 0.
                        string[] indices = str.Split('/');
                        int vi = Convert.ToInt32(indices[0]);//vertex index
                        // An index of 0 means "not given" and later selects a zero vector.
                        int ti = indices.Length > 1 && indices[1] != "" ? Convert.ToInt32(indices[1]) : 0;//tex coord index, 0 if none
                        int ni = indices.Length > 2 ? Convert.ToInt32(indices[2]) : 0;//normal index, 0 if none

                        //get the vertex/normal/texcoord values from the raw data
                        Vector3 v = pos[vi - 1];
                        // Without a normal index the corner gets a zero normal, which also stops
                        // the winding check below from flipping that triangle.
                        Vector3 n = ni > 0 ? normals[ni - 1] : Vector3.ZERO;

                        //each vertex can only be shared between faces if their
                        //normals are the same, so look for an existing vertex with
                        //the same position and normal and use that if it exists
                        bool shared = false;
                        // Reuse happens only when both position and normal match, so a hard edge
                        // with two normals gets two separate vertices.
                        foreach(Vertex vertex in vertexMap[v])
                            if(vertex.pos == v && vertex.normal == n)
                            {
                                t.vertices[i] = vertex;
                                shared = true;
                                break;
                            }
                        //note that this leaks vertices. they exist in the global
                        //vertices list but aren't owned by any one submesh

                        //otherwise, make a new vertex and set it as this one
                        if(shared == false)
                        {
                            // New vertices are added both to the mesh-wide list and to this
                            // position's list, so later faces can find and share them.
                            Vertex vert = new Vertex();
                            vert.pos = v;
                            vert.normal = n;
                            r.vertices.Add(vert);
                            vertexMap[v].Add(vert);

                            t.vertices[i] = vert;
                        }

                        //but texcoords can always be duped
                        t.texCoords[i] = ti > 0 ? texCoords[ti - 1] : Vector2.ZERO;
                    }
                    // Faces are added to whichever submesh is current, so they follow the most
                    // recent g or usemtl line.
                    currentMesh.triangles.Add(t);
                    triCount++;
                }
                //comment?
                else if(type == "#")
                {
                    //comment
                }
            }

            //fix up triangles that are backwards
            foreach (Mesh.Submesh s in r.submeshes)
                foreach (Mesh.Triangle t in s.triangles)
                {
                    // (v2 - v0) x (v1 - v0) is the reverse of the counter-clockwise face normal.
                    Vector3 cross = t.vertices[2].pos - t.vertices[0].pos;
                    Vector3 badness = cross.CrossProduct(t.vertices[1].pos-t.vertices[0].pos);
                    // A positive dot means the counter-clockwise normal points against the first
                    // corner's stored normal, so the winding is clockwise relative to it.
                    double dot = badness.Dot(t.vertices[0].normal);
                    
                    //the triangle's facing in the wrong direction. 3ds max not doing
                    //anticlockwise ordering again!
                    if (dot > 0)
                    {
                        // Both arrays are reversed together so each texture coordinate stays
                        // paired with its vertex.
                        t.vertices = t.vertices.Reverse().ToArray();
                        t.texCoords = t.texCoords.Reverse().ToArray();
                    }
                }
            
            return r;
        }

        /// <summary>
        /// Adds every newmtl block to the shared dictionary; a later block with the same name
        /// replaces the earlier one. Returns false only if the file cannot be opened.
        /// </summary>
        private static bool LoadMaterials(string filename, Dictionary<string,Material> materials)
        {
            //open up the file
            FileStream fs;
            try
            {
                fs = File.Open(filename, FileMode.Open);
            }
            catch (Exception e)
            {
                Logging.RecoverableError("Error trying to open material file " + filename + ": " + e.Message);
                return false;
            }
            StreamReader sr = new StreamReader(fs);
            string[] file = sr.ReadToEnd().Split('\n');

            List<Queue<string>> lines = new List<Queue<string>>(
                (from l in file select new Queue<string>(from s in l.Split() where s.Trim() != "" select s))
                .Where(l => l.Count > 0));

            fs.Close();

            //get path stuff
            string path = Path.GetDirectoryName(filename);
            
            // Each material is stored only when the next newmtl line or the end of the file is
            // reached, so its attributes can be set first.
            Material cur = null;
            string curName = "";

            //read line by line
            foreach(Queue<string> line in lines)
            {
                string type = line.Dequeue();

                //a material declaration?
                if(type == "newmtl")
                {
                    // The empty-name check keeps the first newmtl from storing the still-null
                    // starting material.
                    if (curName != "")
                        materials[curName] = cur;
                    curName = line.Dequeue();
                    cur = new Material();
                }
                //ambient color declaration?
                else if(type == "Ka")
                {
                    MyColor c = new MyColor();
                    c.R = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    c.G = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    c.B = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    c.A = 1;

                    cur.ambient = c;
                }
                //diffuse color declaration?
                else if(type == "Kd")
                {
                    MyColor c = new MyColor();
                    c.R = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    c.G = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    c.B = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    // Kd resets alpha to 1, so a "d" line must come after Kd in the file for its
                    // transparency to take effect.
                    c.A = 1;

                    cur.diffuse = c;
                }
                //specular color declaration?
                else if(type == "Ks")
                {
                    MyColor c = new MyColor();
                    c.R = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    c.G = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    c.B = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    c.A = 1;

                    cur.specular = c;
                }
                //emission declaration?
                else if(type == "Ke")
                {
                    MyColor c = new MyColor();
                    c.R = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    c.G = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    c.B = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    c.A = 1;

                    cur.emissive = c;
                }
                //shininess?
                else if(type == "Ns")
                {
                    // Clamped below to the range 0..128.
                    cur.shininess = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                    if (cur.shininess > 128)
                    {
                        Logging.RecoverableError("Shininess value from material file " + filename + " is too high (" + cur.shininess + ")");
                        cur.shininess = 128; //most gfx cards don't handle shininess higher than this
                    }
                    if (cur.shininess < 0)
                    {
                        Logging.RecoverableError("Shininess value from material file " + filename + " is negative (" + cur.shininess + ")");
                        cur.shininess = 0; //most gfx cards don't handle negative shininess values
                    }
                }
                //transparency
                else if(type == "d")
                {
                    // Sets only the alpha of the current diffuse color.
                    cur.diffuse.A = Convert.ToDouble(line.Dequeue(), CultureInfo.InvariantCulture);
                }
                //a texture reference
                else if(type == "map_Kd")
                {
                    // Rejoins the tokens so names with spaces work; runs of spaces in the name
                    // collapse to one.
                    cur.textureFilename = string.Join(" ", line);
                    // The texture path is resolved against the MTL file's directory, not the OBJ
                    // file's.
                    cur.texture = sGl.LoadTexture(Path.Combine(path, cur.textureFilename));
                }
                //comment?
                else if(type == "#")
                {
                    //comment
                }
            }
            if (curName != "")
                materials[curName] = cur;
            return true;
        }

        /// <summary>
        /// Writes an MTL file next to the OBJ with the same base name, then the OBJ itself.
        /// Positions are written as stored, so any load-time scaling is kept and the render-time Y
        /// flip is not applied.
        /// </summary>
        public void Save(string filename)
        {
            string mtlfile = Path.ChangeExtension(filename, "mtl");

            // Distinct compares the material references here, so one material shared by several
            // submeshes is written once.
            List<Material> materials = submeshes.Select(s => s.material).Where(m => m != null).Distinct().ToList();

            //save materials
            TextWriter t = new StreamWriter(mtlfile);

            t.WriteLine("# Created by Sam Taylor");
            t.WriteLine();
            foreach(Material m in materials)
            {
                // Materials are renamed Mat0, Mat1 and so on by list index; the names from the
                // loaded file are not kept.
                t.WriteLine("newmtl Mat" + materials.IndexOf(m));
                t.WriteLine("illum 1");
                if(m.textureFilename != "")
                    t.WriteLine("map_Kd " + m.textureFilename);
                // Only diffuse, ambient, specular and emissive colors, diffuse alpha and the
                // texture filename are written; shininess is not.
                t.WriteLine(FormattableString.Invariant($"Kd {m.diffuse.R} {m.diffuse.G} {m.diffuse.B}"));
                t.WriteLine(FormattableString.Invariant($"Ka {m.ambient.R} {m.ambient.G} {m.ambient.B}"));
                t.WriteLine(FormattableString.Invariant($"Ks {m.specular.R} {m.specular.G} {m.specular.B}"));
                t.WriteLine(FormattableString.Invariant($"Ke {m.emissive.R} {m.emissive.G} {m.emissive.B}"));
                t.WriteLine(FormattableString.Invariant($"d {m.diffuse.A}"));
                t.WriteLine();
            }
            t.Close();

            //save the mesh
            t = new StreamWriter(filename);

            t.WriteLine("# Created by Sam Taylor");
            t.WriteLine();
            // Only the file name is written, so the reader finds the MTL file in the OBJ's own
            // directory.
            t.WriteLine("mtllib " + Path.GetFileName(mtlfile));
            t.WriteLine();

            // Running 1-based index shared by v, vn and vt, since exactly one of each is written
            // per corner.
            int iter = 1;

            foreach(Submesh s in submeshes)
            {
                // Submeshes without a material get no usemtl line.
                t.WriteLine("g Group" + submeshes.IndexOf(s));
                if (s.material != null)
                    t.WriteLine("usemtl Mat" + materials.IndexOf(s.material));

                foreach(Triangle tri in s.triangles)
                {
                    string f = "f ";
                    for(int i = 0; i < 3; i++)
                    {
                        // Shared vertices are written again for every corner, so the saved file
                        // has three positions per triangle.
                        Vertex v = tri.vertices[i];
                        t.WriteLine(FormattableString.Invariant($"v {v.pos.X} {v.pos.Y} {v.pos.Z}"));
                        t.WriteLine(FormattableString.Invariant($"vn {v.normal.X} {v.normal.Y} {v.normal.Z}"));
                        t.WriteLine(FormattableString.Invariant($"vt {tri.texCoords[i].X} {tri.texCoords[i].Y}"));
                        // Example: the first triangle writes "f 1/1/1 2/2/2 3/3/3", the second
                        // starts at 4.
                        f += iter + "/" + iter + "/" + iter + " ";
                        iter++;
                    }
                    t.WriteLine(f);
                }
            }
            t.Close();
        }
    }
}
