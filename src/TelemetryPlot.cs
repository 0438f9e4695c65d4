/*
 * Draws a grid and a line graph of one flight-report channel into this graphic's mesh.
 * OnPopulateMesh scales time to width and the channel value to height, and Line turns each segment
 * into a quad. Channel 1 selects current, 2 selects speed, and any other value selects altitude.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CalroNia
{
    /// <summary>Vector plot of one telemetry channel, built as a single mesh.</summary>
    public sealed class TelemetryPlot : MaskableGraphic
    {
        public FlightReport Report;
        public int Channel;
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform.rect;
            // Five lines sit at quarters of the height, including both edges.
            for (int g=0;g<5;g++){float y=r.yMin+g*r.height/4;Line(vh,new Vector2(r.xMin,y),new Vector2(r.xMax,y),1,new Color(0.4f,0.55f,0.6f,.2f));}
            if (Report==null||Report.samples.Count<2) return;
            // The 0.01 floor avoids dividing by zero when every value is zero or negative.
            float max=.01f; foreach(var p in Report.samples) max=Mathf.Max(max,Value(p));
            float duration=(float)Report.samples[Report.samples.Count-1].timeS;
            // The stride caps the graph at about 1000 points; for example, 4500 samples give a
            // stride of 4.
            Vector2 previous=Vector2.zero; int stride=Mathf.Max(1,Report.samples.Count/1000);
            for(int i=0;i<Report.samples.Count;i+=stride)
            {
                var s=Report.samples[i];
                Vector2 point=new Vector2(r.xMin+(float)s.timeS/Mathf.Max(.1f,duration)*r.width,r.yMin+Value(s)/max*r.height);
                if(i>0) Line(vh,previous,point,2,new Color(.69f,.91f,.37f));
                previous=point;
            }
        }
        float Value(FlightSample p)=>Channel==1?p.currentA:Channel==2?p.velocityMs.magnitude:p.altitudeAGL;
        static void Line(VertexHelper vh,Vector2 a,Vector2 b,float width,Color color)
        {
            // The quad's corners sit half the width away on each side, along the segment's
            // perpendicular.
            Vector2 n=(b-a).normalized; Vector2 o=new Vector2(-n.y,n.x)*width*.5f; int i=vh.currentVertCount;
            vh.AddVert(a-o,color,Vector2.zero);vh.AddVert(a+o,color,Vector2.zero);vh.AddVert(b+o,color,Vector2.zero);vh.AddVert(b-o,color,Vector2.zero);
            vh.AddTriangle(i,i+1,i+2);vh.AddTriangle(i,i+2,i+3);
        }
    }
}
