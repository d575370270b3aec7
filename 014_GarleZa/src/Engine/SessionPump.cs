using Godot;
using GarleZa.Net;

namespace GarleZa.Engine;

/// <summary>
/// Drives a networked game session's pump in every scene that has nothing of its own to advance it, such as the Main Menu and the Builder.
/// Each tick is charged the wall-clock time that actually elapsed, so the sim stays at one-to-one with wall time. The node is scene-owned,
/// so changing scene frees it.
/// </summary>
public partial class SessionPump:Node
{
    // The client whose lost connection has already been shown, so the notice opens only once per client.
    SessionClient _noticedClient;
    CanvasLayer _noticeLayer;
    /// <summary>
    /// Always mode keeps the session ticking while the tree is paused.
    /// </summary>
    public override void _Ready()=>ProcessMode=ProcessModeEnum.Always;
    public override void _Process(double delta)
    {
        GameSession session=Bootstrap.Session;
        if(session==null||!session.IsNetworked) return;
        var tree=GetTree();
        // Tell the session whether the player is currently in the builder.
        session.InBuilder=tree.CurrentScene is GarleZa.UI.BuilderScene;
        // The flight's own pump in FlightScene.cs owns the frame when the flight itself is running, and two pumps sharing one
        // SimTicksPerSecond budget and one FlightSession drain each other's frame and advance the sim twice as fast as real time.
        if(tree.CurrentScene is FlightScene&&!tree.Paused) return;
        session.Tick(session.SharedFrameSeconds(Time.GetTicksUsec()/1e6,delta));
        // This runs after the tick, so the connection state is the latest one.
        NoticeLostSession(session,tree);
    }
    // A client that lost its host outside the flight and the main menu would otherwise look like a live session,
    // so it is shown a notice offering to return to the main menu.
    void NoticeLostSession(GameSession session,SceneTree tree)
    {
        var client=session.Client;
        if(client==null) return;
        if(tree.CurrentScene is FlightScene or GarleZa.UI.MainMenu) return;
        var connectionState=client.State;
        if(connectionState!=SessionClient.Phase.Disconnected) return;
        // The notice opens only once per client, however many frames it stays lost.
        if(ReferenceEquals(_noticedClient,client)) return;
        _noticedClient=client;
        // Scene changes or dialogs may have freed the layer, so it is recreated when invalid.
        if(_noticeLayer==null||!GodotObject.IsInstanceValid(_noticeLayer))
        {
            _noticeLayer=new CanvasLayer{Layer=120,Name="SessionNotice"}; AddChild(_noticeLayer);
        }
        var modal=GarleZa.UI.UiModal.Open(_noticeLayer,Loc.T("CONNECTION LOST"),520);
        // The host's rejection reason is used when there is one; otherwise the generic text is
        // shown.
        var label=GarleZa.UI.UiKit.BodyLabel(Loc.T(client.RejectReason??"The host is no longer reachable. Nothing you launch can reach their world any more. Save your design if you want to keep it."));
        label.AutowrapMode=TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(label);
        modal.AddAction(Loc.T("MAIN MENU"),() =>
        {
            modal.Close();
            session.Disconnect(); Bootstrap.Session=null;
            // The tree may still be paused, since this node runs in Always mode. Changing scene
            // also frees this node.
            tree.Paused=false; tree.ChangeSceneToFile("res://scenes/main_menu.tscn");
        },true);
        modal.AddAction(Loc.T("STAY HERE"),() => modal.Close());
    }
}
