/*
 * Draws each player's cumulative damage as a line across the report's checkpoints, with one
 * clickable column per checkpoint, floor labels under runs of checkpoints, and y-axis labels in a
 * gutter that follows horizontal scrolling. ScaleSeries sets the rounded axis maximum and
 * LayoutPoints sets the column spacing; Draw reads both, so each must run again after the hidden
 * players or the width change. Clicks and arrow keys only report an index through the callback,
 * and the highlight appears once the owner calls Select. Scroll-following and reveal only work
 * when the chart sits inside a ScrollView.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using static UnityEngine.UIElements.MeshGenerationContext;
using Conflux.Game;
using Conflux.Sim;
using Conflux.Presentation;
namespace Conflux.UI;
/// <summary>
/// _selection changes only in Select, so arrow-key stepping starts from whatever the owner last
/// selected.
/// </summary>
public sealed class RunReportChart:VisualElement{readonly RunReport _report;readonly Action<int> _selected;readonly System.Collections.Generic.HashSet<int> _hiddenPlayers=new();readonly Label[] _axis=new Label[5];readonly VisualElement _axisGutter;ScrollView _scroll;int _selection=-1;public System.Collections.Generic.IReadOnlyCollection<int> HiddenPlayers=>_hiddenPlayers;
    /// <summary>
    /// _max is the rounded top of the y axis set by ScaleSeries, not the raw largest damage, so
    /// lines never reach past the top gridline.
    /// </summary>
    float _max;
    readonly int _count;readonly Button[] _points;readonly System.Collections.Generic.List<(Label label,int start,int end)> _floors=new();VisualElement _viewport;
    /// <summary>
    /// Left is reserved for the axis gutter, so columns begin at x=78; _bottom sits 56 px above the
    /// chart's lower edge to leave room for the checkpoint labels at height-40.
    /// </summary>
    readonly float _minimumStep=MobileInputMode.Enabled?96:56;float _bottom=344f;float _height=400f;float _width,_spacing;const float Left=78,Right=16,Top=28;
    /// <summary>
    /// Player 0 and ids missing from the report get the neutral colour. Each earlier non-zero
    /// player of the same class blends the class colour 0.3 further toward Bone, capped at 0.6, so
    /// the second and third players of one class get 0.3 and 0.6.
    /// </summary>
    public static Color PlayerColor(RunReport report,int playerId)
    {
        if(playerId==0)return UiPalette.SandstoneDim;
        var players=report.Players??System.Array.Empty<RunReportPlayer>();
        foreach(var player in players)if(player.PlayerId==playerId)
        {
            int duplicate=0;
            foreach(var earlier in players)
            {
                if(earlier==player)break;
                if(earlier.PlayerId!=0&&earlier.Class==player.Class)duplicate++;
            }
            var colour=PingLook.PlayerColour((ClassId)player.Class);
            return duplicate==0?colour:Color.Lerp(colour,UiPalette.Bone,Mathf.Min(.6f,.3f*duplicate));
        }
        return UiPalette.SandstoneDim;
    }
    public RunReportChart(RunReport report,Action<int> selected)
    {
        _report=report;_selected=selected;_count=report.Checkpoints?.Length??0;_points=new Button[_count];
        // The chart is at least 460 px wide; for example, 10 checkpoints at the desktop minimum of
        // 56 need 78+560+16=654 px.
        _width=Mathf.Max(460f,Left+_count*_minimumStep+Right);style.width=_width;style.height=400f;style.flexShrink=0f;_max=1f;
        _axisGutter=new VisualElement();_axisGutter.AddToClassList("report-chart-axis-gutter");
        for(int i=0;i<_axis.Length;i++)
        {
            var label=new Label();_axis[i]=label;label.AddToClassList("report-chart-axis");
            label.pickingMode=PickingMode.Ignore;
            // The five labels line up with the five gridlines Draw strokes, raised 7 px off each
            // line.
            label.style.top=Top+(_bottom-Top)*i/4f-7f;
            _axisGutter.Add(label);
        }
        ScaleSeries();
        generateVisualContent+=Draw;
        for(int i=0;i<_count;i++)
        {
            int index=i;var checkpoint=report.Checkpoints[i];
            // index copies i so each button's lambda reports its own checkpoint rather than the
            // final loop value.
            var point=new Button(()=>_selected(index))
            {
                name="report-checkpoint-"+i,
                tooltip=$"Floor {checkpoint.Floor} · Room {checkpoint.Room} · cumulative damage\n"+string.Join("\n",(checkpoint.Players??System.Array.Empty<RunReportPlayer>()).Select(p=>(p.PlayerId==0?"Unattributed":p.Name??"Player "+p.PlayerId)+": "+RunReportView.Number(p.Damage)))
            };
            point.AddToClassList("report-chart-point");point.style.height=_height-10f;
            var label=new Label($"F{checkpoint.Floor}/R{checkpoint.Room}");label.AddToClassList("report-chart-label");
            label.style.top=_height-40f;point.Add(label);
            _points[i]=point;Add(point);
        }
        // Groups consecutive checkpoints with the same floor into one label, so a floor that
        // reappears later gets a second label.
        for(int start=0;start<_count;)
        {
            int end=start;while(end+1<_count&&report.Checkpoints[end+1].Floor==report.Checkpoints[start].Floor)end++;
            var floor=new Label("Floor "+report.Checkpoints[start].Floor){pickingMode=PickingMode.Ignore};floor.AddToClassList("report-chart-floor");Add(floor);
            _floors.Add((floor,start,end));start=end+1;
        }
        LayoutPoints();
        Add(_axisGutter);
        // Without a ScrollView ancestor nothing is hooked, so the gutter stays at x=0 and
        // RevealCheckpoint does nothing.
        RegisterCallback<AttachToPanelEvent>(_=>{_scroll=GetFirstAncestorOfType<ScrollView>();_viewport=_scroll?.contentViewport;if(_viewport==null)return;_scroll.horizontalScroller.valueChanged+=MoveAxis;_viewport.RegisterCallback<GeometryChangedEvent>(ViewportChanged);FitViewport();MoveAxis(_scroll.scrollOffset.x);});
        RegisterCallback<DetachFromPanelEvent>(_=>{_viewport?.UnregisterCallback<GeometryChangedEvent>(ViewportChanged);if(_scroll!=null)_scroll.horizontalScroller.valueChanged-=MoveAxis;_scroll=null;_viewport=null;});
        focusable=true;
        RegisterCallback<KeyDownEvent>(e=>{
            if(_count==0||e.keyCode!=KeyCode.LeftArrow&&e.keyCode!=KeyCode.RightArrow&&e.keyCode!=KeyCode.Home&&e.keyCode!=KeyCode.End)return;
            // Home and End jump to the ends; arrows step from the current selection, clamped to
            // the range, or go to 0 when nothing is selected.
            int index=e.keyCode==KeyCode.Home?0:e.keyCode==KeyCode.End?_count-1:_selection<0?0:Mathf.Clamp(_selection+(e.keyCode==KeyCode.LeftArrow?-1:1),0,_count-1);
            _selected(index);RevealCheckpoint(index);e.StopPropagation();
        });
    }
    void MoveAxis(float offset){_axisGutter.style.left=offset;}
    public void SetViewportHeight(float height)
    {
        // Heights are clamped to 160–400, and changes under half a pixel are ignored to avoid
        // repaint loops from layout jitter.
        height=Mathf.Clamp(height,160f,400f);if(Mathf.Abs(_height-height)<.5f)return;
        _height=height;_bottom=height-56f;style.height=height;_axisGutter.style.height=height;
        for(int i=0;i<_axis.Length;i++)_axis[i].style.top=Top+(_bottom-Top)*i/4f-7f;
        foreach(var point in _points){point.style.height=height-10f;point.Q<Label>().style.top=height-40f;}
        MarkDirtyRepaint();
    }
    void RevealCheckpoint(int index)
    {
        if(_scroll==null||_viewport==null)return;
        float offset=_scroll.scrollOffset.x,left=Left+index*_spacing,right=left+_spacing;
        // A column hidden under the gutter scrolls so its left edge sits at Left, and one past the
        // viewport's right edge scrolls so its right edge meets it. With spacing 56 and offset 0,
        // column 10 spans 638–694, so a 600 px viewport scrolls to 94.
        if(left-offset<Left)offset=left-Left;else if(right-offset>_viewport.resolvedStyle.width)offset=right-_viewport.resolvedStyle.width;
        _scroll.scrollOffset=new Vector2(Mathf.Max(0,offset),0);
    }
    public void Select(int index)
    {
        // Out-of-range indices clear the selection instead of throwing.
        _selection=index>=0&&index<_count?index:-1;
        for(int i=0;i<_count;i++)_points[i].EnableInClassList("report-chart-point--selected",i==_selection);
        MarkDirtyRepaint();
    }
    public bool TogglePlayer(int playerId)
    {
        // HashSet.Add returns false when the id is already hidden, which turns the add into a
        // toggle; the return value is true when the player is now visible.
        if(!_hiddenPlayers.Add(playerId))_hiddenPlayers.Remove(playerId);
        ScaleSeries();
        MarkDirtyRepaint();return !_hiddenPlayers.Contains(playerId);
    }
    void ScaleSeries()
    {
        _max=1f;
        foreach(var checkpoint in _report.Checkpoints??System.Array.Empty<RunReportCheckpoint>())foreach(var player in checkpoint.Players??System.Array.Empty<RunReportPlayer>())
        if(!_hiddenPlayers.Contains(player.PlayerId))
        _max=Mathf.Max(_max,player.Damage);
        // With no checkpoints, the scale falls back to the players' totals.
        if(_count==0)foreach(var player in _report.Players??System.Array.Empty<RunReportPlayer>())if(!_hiddenPlayers.Contains(player.PlayerId))_max=Mathf.Max(_max,player.Damage);
        const int intervals=4;
        // Rounds the top up to a 1-2-5-free nice step: 1234 damage gives coarse 308.5, magnitude
        // 100, step 400, axis 0–1600.
        float coarse=Mathf.Max(1f,_max/intervals);
        float magnitude=Mathf.Pow(10f,Mathf.Floor(Mathf.Log10(coarse)));
        float step=Mathf.Ceil(coarse/magnitude)*magnitude;
        _max=step*intervals;
        for(int i=0;i<_axis.Length;i++)_axis[i].text=RunReportView.Number(step*(intervals-i));
    }
    void ViewportChanged(GeometryChangedEvent _)=>FitViewport();
    void FitViewport()
    {
        float viewport=_viewport?.resolvedStyle.width??0;
        if(float.IsNaN(viewport)||float.IsInfinity(viewport))viewport=0;
        // The width never drops below the viewport, so a short chart stretches to fill it; a NaN
        // width before layout counts as 0.
        float width=Mathf.Max(460f,Left+_count*_minimumStep+Right,viewport);
        if(Mathf.Abs(width-_width)<.5f)return;
        _width=width;style.width=width;
        LayoutPoints();
        MarkDirtyRepaint();
    }
    void LayoutPoints()
    {
        // Max(1,…) keeps the spacing finite when there are no checkpoints.
        _spacing=(_width-Left-Right)/Mathf.Max(1,_count);
        for(int i=0;i<_count;i++){_points[i].style.left=Left+i*_spacing;_points[i].style.width=_spacing;}
        foreach(var group in _floors){group.label.style.left=Left+group.start*_spacing;group.label.style.width=(group.end-group.start+1)*_spacing;}
    }
    float X(int index)=>Left+(index+.5f)*_spacing;
    /// <summary>
    /// Damage 0 maps to _bottom and damage _max to Top.
    /// </summary>
    float Y(float damage)=>_bottom-damage/_max*(_bottom-Top);
    /// <summary>
    /// A player absent from a checkpoint counts as 0 there.
    /// </summary>
    float DamageAt(int checkpoint,int playerId)
    {foreach(var player in _report.Checkpoints[checkpoint].Players??System.Array.Empty<RunReportPlayer>())if(player.PlayerId==playerId)return player.Damage;return 0;}
    void Draw(MeshGenerationContext context)
    {
        var p=context.painter2D;p.lineWidth=1;
        var grid=UiPalette.StoneDim;grid.a*=.55f;p.strokeColor=grid;
        for(int i=0;i<5;i++)
        {float y=Top+(_bottom-Top)*i/4f;p.BeginPath();p.MoveTo(new Vector2(Left,y));p.LineTo(new Vector2(_width-Right,y));p.Stroke();}
        // Floor boundaries are drawn at the left edge of the first column of each new floor.
        for(int i=1;i<_count;i++)if(_report.Checkpoints[i].Floor!=_report.Checkpoints[i-1].Floor)
        {float x=Left+i*_spacing;p.BeginPath();p.MoveTo(new Vector2(x,Top));p.LineTo(new Vector2(x,_bottom));p.Stroke();}
        if(_selection>=0)
        {p.strokeColor=UiPalette.Ember;p.BeginPath();p.MoveTo(new Vector2(X(_selection),Top));p.LineTo(new Vector2(X(_selection),_bottom));p.Stroke();}
        var players=_report.Players??System.Array.Empty<RunReportPlayer>();
        for(int pl=0;pl<players.Length;pl++)if(!_hiddenPlayers.Contains(players[pl].PlayerId))
        {
            Color colour=PlayerColor(_report,players[pl].PlayerId);
            p.strokeColor=colour;p.lineWidth=2f;p.BeginPath();
            // Each line starts at the origin, so the first segment rises from zero damage.
            p.MoveTo(new Vector2(Left,_bottom));
            for(int i=0;i<_count;i++)p.LineTo(new Vector2(X(i),Y(DamageAt(i,players[pl].PlayerId))));
            p.Stroke();
            if(_selection>=0)
            {
                var point=new Vector2(X(_selection),Y(DamageAt(_selection,players[pl].PlayerId)));
                // A larger disc in the page colour under a smaller coloured disc gives a ringed
                // marker that stands out against crossing lines.
                p.fillColor=UiPalette.Page;p.BeginPath();p.Arc(point,5,Angle.Degrees(0),Angle.Degrees(360));p.Fill();
                p.fillColor=colour;p.BeginPath();p.Arc(point,3,Angle.Degrees(0),Angle.Degrees(360));p.Fill();
            }
        }
    }
}
