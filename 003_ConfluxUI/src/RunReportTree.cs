/*
 * Shows the full skill tree read-only, with the build's learned nodes marked Learned and the rest
 * Locked. The note below the graph is replaced by a node's name, learned status and description
 * when the node is clicked or hovered. The first time the graph gets a non-zero size, it fits the
 * whole tree once. FitLearned frames the learned set around one anchor node.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Conflux.Game;
using Conflux.Sim;
namespace Conflux.UI;
public sealed class RunReportTree:VisualElement
{
    readonly TreeGraph _graph;readonly System.Collections.Generic.HashSet<int>_learned;int _start=-1;
    public RunReportTree(RunReportBuild build,ClassId cls,AbilityIcons abilities,RunIcons icons,StatSheet sheet)
    {
        AddToClassList("report-tree");
        var nodes=new System.Collections.Generic.HashSet<int>(build?.CurrentLearnedNodes??System.Array.Empty<int>());
        _learned=nodes;_graph=new TreeGraph(SkillTree.Full,abilities,icons);
        _graph.style.position=Position.Relative;_graph.style.top=0f;_graph.style.bottom=0f;
        _graph.style.left=0f;_graph.style.right=0f;_graph.style.flexGrow=1f;
        _graph.style.minHeight=180f;_graph.style.flexShrink=0f;Add(_graph);
        _graph.ShowStartClass(cls);
        var description=Kit.Text("report-note","Drag to pan · Scroll to zoom · Select a node to inspect. This tree is read-only.");Add(description);
        _graph.Refresh(n=>nodes.Contains(n.Id)?NodeState.Learned:NodeState.Locked,Array.Empty<int>(),nodes,null);
        Action<int> inspect=id=>
        {
            // Ids the tree does not know leave the note unchanged.
            var node=SkillTree.Full.Get(id);if(node!=null)description.text=node.Name+(nodes.Contains(id)?" · Learned\n":" · Not learned\n")+SkillText.Node(node,sheet).Text;
        };
        _graph.Clicked+=inspect;_graph.Hovered+=id=>{if(id>=0)inspect(id);};
        // _start takes whichever learned id the set yields first, or stays -1 when nothing is
        // learned.
        foreach(int id in nodes){_start=id;break;}
        bool framed=false;
        _graph.RegisterCallback<GeometryChangedEvent>(_=>
        {
            // The framed flag stops later resizes from undoing the user's pan and zoom.
            if(framed||_graph.contentRect.width<=0||_graph.contentRect.height<=0)return;
            framed=true;FitWholeTree();
        });
    }
    public void FitLearned()=>_graph.Frame(_learned,_start);
    public void FitWholeTree()=>_graph.ZoomBy(0.001f,_graph.contentRect.center);
}
