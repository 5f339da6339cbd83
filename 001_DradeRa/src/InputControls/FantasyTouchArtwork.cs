/*
 * Builds the touch-control textures procedurally by sampling a colour function at every pixel
 * centre in 0-1 coordinates. Create makes and records each texture so that Dispose can destroy
 * them all. Discs, knobs and pills are drawn as soft-edged distance shapes. Named glyphs are
 * polylines turned into thick line segments and are looked up with Glyph.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DradeRa.InputControls
{
    /// <summary>Procedural fantasy controller textures shared by the touch overlays.</summary>
    internal sealed class FantasyTouchArtwork
    {
        const int Resolution=128;
        internal readonly Texture2D Disc,Knob,Pill,SwitchTrack;
        readonly List<Texture2D> textures=new List<Texture2D>();
        readonly Dictionary<string,Texture2D> glyphs=new Dictionary<string,Texture2D>();

        internal FantasyTouchArtwork()
        {
            Disc=Create((x,y)=>{float distance=new Vector2(x-.5f,y-.5f).magnitude;float shape=1-SmoothBand(.474f,.491f,distance);float glow=SmoothBand(.454f,.472f,distance);return Color.Lerp(new Color(.025f,.1f,.14f,.9f),new Color(.58f,.87f,.94f,.96f),glow)*new Color(1,1,1,shape);});
            Knob=Create((x,y)=>{float distance=new Vector2(x-.5f,y-.5f).magnitude;float shape=1-SmoothBand(.465f,.49f,distance);Color jade=Color.Lerp(new Color(.73f,.77f,.72f),new Color(.98f,.97f,.88f),y);return new Color(jade.r,jade.g,jade.b,shape);});
            // Pill textures are 128x64, twice as wide as they are tall.
            Pill=Create((x,y)=>PillColor(x,y,false),Resolution,64);SwitchTrack=Create((x,y)=>PillColor(x,y,true),Resolution,64);
            // Each array is a flat list of x,y points joined in order; "Up" goes
            // (.25,.35)→(.5,.65)→(.75,.35), forming a caret.
            Add("Up",new float[][]{new[]{.25f,.35f,.5f,.65f,.75f,.35f}});
            Add("Fly",new float[][]{new[]{.18f,.3f,.38f,.46f,.7f,.52f,.84f,.77f},new[]{.22f,.22f,.44f,.37f,.67f,.37f,.79f,.52f},new[]{.2f,.42f,.34f,.62f,.63f,.65f,.84f,.84f}});
            Add("Fire",new float[][]{new[]{.49f,.12f,.27f,.33f,.26f,.49f,.43f,.71f,.47f,.87f,.65f,.7f,.76f,.48f,.73f,.29f,.49f,.12f},new[]{.48f,.17f,.43f,.36f,.57f,.57f,.63f,.39f,.57f,.19f}});
            Add("Jump",new float[][]{new[]{.5f,.2f,.5f,.8f},new[]{.27f,.58f,.5f,.81f,.73f,.58f},new[]{.27f,.15f,.73f,.15f}});
            Add("Boost",new float[][]{new[]{.25f,.33f,.5f,.57f,.75f,.33f},new[]{.25f,.56f,.5f,.8f,.75f,.56f}});
            Add("Down",new float[][]{new[]{.25f,.7f,.5f,.46f,.75f,.7f},new[]{.25f,.47f,.5f,.23f,.75f,.47f}});
            Add("Action",new float[][]{new[]{.3f,.49f,.3f,.76f},new[]{.43f,.5f,.43f,.84f},new[]{.56f,.5f,.56f,.8f},new[]{.69f,.48f,.69f,.7f},new[]{.3f,.48f,.17f,.58f,.16f,.43f,.34f,.18f,.59f,.18f,.69f,.4f,.69f,.49f},new[]{.29f,.47f,.67f,.47f},new[]{.31f,.35f,.65f,.35f},new[]{.37f,.25f,.61f,.25f}});
        }

        static float SmoothBand(float from,float to,float value)
        {
            // InverseLerp clamps to 0-1, so this smoothstep returns 0 below from and 1 above to; a
            // reversed range inverts it.
            float t=Mathf.InverseLerp(from,to,value);
            return t*t*(3-2*t);
        }

        /// <summary>
        /// An unknown name throws KeyNotFoundException from the dictionary indexer.
        /// </summary>
        internal Texture2D Glyph(string name)=>glyphs[name];

        internal void Dispose()
        {
            foreach(Texture2D texture in textures)
            {
                // Destroy is only valid in play mode, so edit-time textures use DestroyImmediate.
                if(Application.isPlaying){Object.Destroy(texture);}
                else{Object.DestroyImmediate(texture);}
            }
            textures.Clear();
        }

        void Add(string name,params float[][] paths)
        {
            List<Stroke> strokes=new List<Stroke>();
            foreach(float[] path in paths)
            {
                // i+3<Length requires a full next point, so a trailing odd value is ignored.
                for(int i=0;i+3<path.Length;i+=2){strokes.Add(new Stroke{start=new Vector2(path[i],path[i+1]),end=new Vector2(path[i+2],path[i+3]),width=.045f});}
            }
            glyphs[name]=Create((x,y)=>{
                Vector2 p=new Vector2(x,y);float distance=1;
                // Projects onto each segment clamped to its ends and subtracts the stroke width,
                // which gives a signed distance; the starting value of 1 caps the result.
                foreach(Stroke stroke in strokes){Vector2 d=stroke.end-stroke.start;float t=Mathf.Clamp01(Vector2.Dot(p-stroke.start,d)/d.sqrMagnitude);distance=Mathf.Min(distance,Vector2.Distance(p,stroke.start+d*t)-stroke.width);}
                // Alpha fades across ±0.006 of the stroke edge, which gives an antialiased
                // outline.
                return new Color(1,1,1,1-SmoothBand(-.006f,.006f,distance));
            });
        }

        Texture2D Create(System.Func<float,float,Color> pixel,int width=Resolution,int height=Resolution)
        {
            // DontSave keeps these runtime textures out of saved scenes and assets.
            Texture2D texture=new Texture2D(width,height,TextureFormat.RGBA32,false){name="Touch controller artwork",hideFlags=HideFlags.DontSave};
            texture.wrapMode=TextureWrapMode.Clamp;texture.filterMode=FilterMode.Bilinear;
            Color[] pixels=new Color[width*height];
            // Sampling at (x+.5)/width hits pixel centres; on 128 pixels, the first column samples
            // 0.0039 rather than 0.
            for(int y=0;y<height;y++)for(int x=0;x<width;x++)pixels[y*width+x]=pixel((x+.5f)/width,(y+.5f)/height);
            texture.SetPixels(pixels);texture.Apply(false,false);textures.Add(texture);
            return texture;
        }

        internal static Color PillColor(float x,float y,bool track)
        {
            // Doubling x makes both axes use height units on the 2:1 texture; the stadium is the
            // distance to the segment from (-.5,0) to (.5,0), so the centre pixel gets distance 0
            // and full opacity.
            Vector2 p=new Vector2((x-.5f)*2,y-.5f);
            float distance=Vector2.Distance(p,new Vector2(Mathf.Clamp(p.x,-.5f,.5f),0));
            float shape=1-SmoothBand(.474f,.491f,distance);
            // The track is plain white shaped only by alpha, while the pill gets the same dark
            // fill and bright rim as Disc.
            Color color=track?Color.white:Color.Lerp(new Color(.025f,.1f,.14f,.9f),new Color(.58f,.87f,.94f,.96f),SmoothBand(.454f,.472f,distance));
            color.a*=shape;return color;
        }

        struct Stroke
        {
            internal Vector2 start;
            internal Vector2 end;
            internal float width;
        }
    }
}
