/*
 * Builds every HUD texture on the CPU when constructed: rounded panels, a ring, a compass arc and
 * diamond, and named line-art icons drawn from polylines. Each texture comes from a per-pixel
 * function of normalized coordinates, where antialiasing comes from smoothstep ramps on a distance
 * value. CreateRect records every texture it makes in one list, and Dispose destroys that list.
 * The public fields and Icon results keep their references after Dispose, so callers must stop
 * using them once it runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DradeRa.UI
{
    internal sealed class SharedHudArtwork
    {
        internal readonly Texture2D Card, Green, Quiet, Ring, CompassArc, CompassDiamond;
        /// <summary>
        /// Holds every texture made through CreateRect, including icons, so Dispose can destroy
        /// them all.
        /// </summary>
        private readonly List<Texture2D> owned = new List<Texture2D>();
        /// <summary>
        /// Add writes by key, so a repeated name replaces the earlier icon.
        /// </summary>
        private readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
        internal SharedHudArtwork()
        {
            Card = Rounded(new Color(0.94f,0.88f,.72f), new Color(.64f,.55f,.36f), .17f);
            Green = Rounded(new Color(.20f,.36f,.28f), new Color(.57f,.65f,.48f), .17f);
            Quiet = Rounded(new Color(.025f,.095f,.13f,.86f), new Color(.6f,.84f,.86f,.8f), .17f);
            // 128px art with smoothstep coverage avoids pixelated circles and outlines.
            Ring = Create((x,y)=>{ float distance = Vector2.Distance(new Vector2(x,y), new Vector2(.5f,.5f));
                float outer = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.475f,.493f,distance));
                Color c = Color.Lerp(new Color(.025f,.100f,.140f), Color.white, Mathf.SmoothStep(0,1,Mathf.InverseLerp(.442f,.464f,distance)));
                c.a = outer; return c; });
            CompassArc = CreateRect(640, 48, (x,y)=>{
                // Maps x to t in -150..150, so the curve's lowest point, h=2, sits at mid-width
                // and reaches 18 at both ends.
                float t = (x - .5f) * 300f;
                // Exact drawn H function: H(t)=2+16(t/150)^2, centered on H(0), not x=0.
                float h = 2f + 16f * Mathf.Pow(t / 150f, 2);
                // Quadratic gradient gives the true unit normal: H'(t)=32t/150^2.
                float slope = 32f * t / (150f * 150f);
                // The vertical offset between the row, measured 0..20 from the top, and the curve
                // is divided by sqrt(1+slope²) to approximate the perpendicular distance.
                return CompassStroke(Mathf.Abs((1f-y)*20f - h) / Mathf.Sqrt(1f+slope*slope), .65f);
            });
            // The L1 norm equals 5.5 on a diamond whose corners lie 5.5/14, about .39, from the
            // centre. Dividing by √2 turns the L1 offset into the perpendicular distance to its
            // 45° edges.
            CompassDiamond = CreateRect(64,64,(x,y)=>CompassStroke(Mathf.Abs(Mathf.Abs((x-.5f)*14)+Mathf.Abs((y-.5f)*14)-5.5f)/Mathf.Sqrt(2),.7f));
            // Each array is a polyline of x,y pairs in 0..1 space with y up, because SetPixels
            // fills from the bottom row. Icon also falls back to "Journal".
            Add("Journal", new [] {0.5f,.18f,.5f,.78f}, new [] {.5f,.75f,.2f,.82f,.16f,.75f,.16f,.22f,.48f,.18f,.84f,.22f,.84f,.75f,.8f,.82f,.5f,.75f});
            Add("Menu", new [] {.2f,.7f,.8f,.7f}, new [] {.2f,.5f,.8f,.5f}, new [] {.2f,.3f,.8f,.3f});
            Add("Calendar", new [] {.2f,.76f,.8f,.76f,.8f,.2f,.2f,.2f,.2f,.76f}, new [] {.2f,.6f,.8f,.6f}, new [] {.35f,.85f,.35f,.69f}, new [] {.65f,.85f,.65f,.69f}, new [] {.35f,.43f,.38f,.43f}, new [] {.62f,.43f,.65f,.43f});
            Add("Party", Circle(.38f,.71f,.13f), Circle(.73f,.64f,.1f), new [] {.13f,.23f,.16f,.4f,.3f,.47f,.46f,.47f,.6f,.4f,.63f,.23f,.13f,.23f}, new [] {.64f,.44f,.81f,.4f,.9f,.23f,.72f,.23f});
            Add("Audio", new [] {.2f,.43f,.35f,.43f,.53f,.66f,.53f,.25f,.35f,.43f}, new [] {.65f,.66f,.73f,.56f,.73f,.4f,.65f,.3f}, new [] {.75f,.77f,.87f,.59f,.87f,.34f,.75f,.17f});
            Add("Controls", new [] {.14f,.27f,.2f,.68f,.8f,.68f,.86f,.27f,.68f,.27f,.6f,.41f,.4f,.41f,.32f,.27f,.14f,.27f}, new [] {.30f,.48f,.30f,.62f}, new [] {.23f,.55f,.37f,.55f}, new [] {.67f,.54f,.70f,.54f});
            Add("Accessibility", Circle(.5f,.81f,.08f), new [] {.18f,.64f,.5f,.58f,.82f,.64f}, new [] {.5f,.57f,.5f,.38f,.3f,.13f}, new [] {.5f,.38f,.7f,.13f});
            Add("Memories", new [] {.5f,.17f,.2f,.43f,.17f,.62f,.25f,.77f,.4f,.78f,.5f,.65f,.6f,.78f,.75f,.77f,.83f,.62f,.8f,.43f,.5f,.17f});
            Add("Supplies", new [] {.2f,.28f,.8f,.28f,.8f,.7f,.2f,.7f,.2f,.28f}, new [] {.36f,.7f,.4f,.83f,.6f,.83f,.64f,.70f}, new [] {.2f,.5f,.8f,.5f});
            Add("Play", new [] {.3f,.2f,.3f,.8f,.8f,.5f,.3f,.2f});
            Add("Home", new [] {.15f,.52f,.5f,.83f,.85f,.52f}, new [] {.25f,.56f,.25f,.20f,.75f,.20f,.75f,.56f}, new [] {.43f,.20f,.43f,.42f,.57f,.42f,.57f,.20f});
            Add("Talk", new [] {.2f,.72f,.8f,.72f,.8f,.33f,.46f,.33f,.25f,.15f,.30f,.33f,.2f,.33f,.2f,.72f});
            Add("Sun", Circle(.5f,.5f,.19f), new [] {.5f,.80f,.5f,.95f}, new [] {.5f,.05f,.5f,.20f}, new [] {.05f,.5f,.2f,.5f}, new [] {.8f,.5f,.95f,.5f}, new [] {.17f,.17f,.28f,.28f}, new [] {.72f,.72f,.83f,.83f}, new [] {.17f,.83f,.28f,.72f}, new [] {.72f,.28f,.83f,.17f});
            Add("Moon", new [] {.68f,.83f,.45f,.84f,.25f,.68f,.18f,.46f,.27f,.24f,.49f,.16f,.73f,.25f,.82f,.40f,.62f,.36f,.44f,.45f,.40f,.64f,.48f,.79f,.68f,.83f});
        }
        /// <summary>
        /// Takes 25 points at 15° steps from 0 to 360°, so the last point repeats the first and
        /// closes the loop.
        /// </summary>
        private static float[] Circle(float x,float y,float r){float[] p=new float[50];for(int i=0;i<25;i++){float a=i*Mathf.PI/12;p[i*2]=x+Mathf.Cos(a)*r;p[i*2+1]=y+Mathf.Sin(a)*r;}return p;}
        private Texture2D Rounded(Color fill,Color edge,float radius)
        {
            // This is the signed distance to a box of half-size .5-radius with rounded corners. It
            // is negative inside: at the centre d = -.33 - .17 = -.5.
            return Create((x,y)=>{Vector2 p=new Vector2(Mathf.Abs(x-.5f),Mathf.Abs(y-.5f))-new Vector2(.5f-radius,.5f-radius);float d=new Vector2(Mathf.Max(p.x,0),Mathf.Max(p.y,0)).magnitude+Mathf.Min(Mathf.Max(p.x,p.y),0)-radius;
                // Alpha fades between d=-.012 and .002, and the edge colour blends in from d=-.035
                // to -.013.
                float outer=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(-.012f,.002f,d)); Color c=Color.Lerp(fill,edge,Mathf.SmoothStep(0,1,Mathf.InverseLerp(-.035f,-.013f,d)));
                // Slight vertical shading rather than flat vector fills.
                c.r*=.94f+.06f*y;c.g*=.94f+.06f*y;c.b*=.94f+.06f*y; c.a*=outer;return c;
            });
        }
        private void Add(string name,params float[][] paths)
        {
            icons[name]=Create((x,y)=>{
                // Antialias every segment directly in 0..1 UV space; thresholded or
                // pixel-space-only path tests create blocky power-of-two contours.
                Vector2 p=new Vector2(x,y); float d=1;
                // Stops at the last full pair, so a trailing odd value is ignored and a
                // single-point path draws nothing.
                foreach(var path in paths) for(int i=0;i+3<path.Length;i+=2)
                {
                    Vector2 a=new Vector2(path[i],path[i+1]),e=new Vector2(path[i+2],path[i+3]),ab=e-a;
                    // A zero-length segment takes t=0 and acts as a point, which avoids dividing
                    // by zero.
                    float t=ab.sqrMagnitude==0?0:Mathf.Clamp01(Vector2.Dot(p-a,ab)/ab.sqrMagnitude);
                    d=Mathf.Min(d,Vector2.Distance(p,a+ab*t));
                }
                // The stroke is white and shaped by alpha only. It is fully opaque within .019 UV
                // of a segment and clear beyond .033, about 2.4 to 4.2 pixels at 128.
                return new Color(1,1,1,1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.019f,.033f,d)));
            });
        }
        private static Color CompassStroke(float distance,float halfWidth){
            // Composite the light ink over its dark shadow.
            float ink=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(halfWidth-.35f,halfWidth+.35f,distance));
            // The shadow peaks at .55 and reaches farther out than the ink.
            float shadow=.55f*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(halfWidth+.5f,halfWidth+1.1f,distance)));
            // Combines alpha with the standard "over" formula: ink over shadow.
            float alpha=ink+shadow*(1-ink);
            // Dividing the weighted sum by alpha un-premultiplies it. Where alpha is zero the
            // pixel stays fully clear.
            Color c=alpha>0?((new Color(.98f,.96f,.87f)*ink+new Color(.015f,.04f,.055f)*shadow*(1-ink))/alpha):Color.clear;
            c.a=alpha;return c;}
        private Texture2D Create(Func<float,float,Color> pixel){ return CreateRect(128,128,pixel); }
        /// <summary>
        /// Samples at pixel centres, (x+.5)/width, so 0 and 1 are never hit exactly.
        /// HideAndDontSave textures are not destroyed on scene unload, so Dispose must free them.
        /// Apply(false,true) uploads the pixels and makes the texture unreadable.
        /// </summary>
        private Texture2D CreateRect(int width,int height,Func<float,float,Color> pixel){var t=new Texture2D(width,height,TextureFormat.RGBA32,false){hideFlags=HideFlags.HideAndDontSave};t.filterMode=FilterMode.Bilinear;t.wrapMode=TextureWrapMode.Clamp;var pixels=new Color[width*height];for(int y=0;y<height;y++)for(int x=0;x<width;x++)pixels[y*width+x]=pixel((x+.5f)/width,(y+.5f)/height);t.SetPixels(pixels);t.Apply(false,true);owned.Add(t);return t;}
        /// <summary>
        /// An unknown name returns the Journal icon instead of throwing.
        /// </summary>
        internal Texture2D Icon(string name){return icons.TryGetValue(name,out var t)?t:icons["Journal"];}
        /// <summary>
        /// Clearing the list makes a second call do nothing.
        /// </summary>
        internal void Dispose(){foreach(var t in owned)UnityEngine.Object.Destroy(t);owned.Clear();}
    }
}
