using UnityEngine;

// The surgery Servitor's interactive UI, for the local player only.
// A plain static holder that opens and closes a SurgeryUIView.

internal static class SurgeryUI
{
    // Only one Servitor UI at a time.
    public static SurgeryMachineController Active;

    private static SurgeryUIView _view;

    public static bool IsOpen => Active != null;

    public static bool Busy => _view != null && _view.IsBusy;

    public static void Open(SurgeryMachineController machine)
    {
        // A second Open while a machine is active is ignored; Close must run first.
        if (machine == null || Active != null) return;
        Body body = PlayerCamera.main?.body;
        if (body == null || !body.alive) return;
        Active = machine;
        GameObject host = new GameObject("SurgeryUIView");
        _view = host.AddComponent<SurgeryUIView>();
        _view.Begin(machine);
    }

    // Close: end the view and destroy its object.
    public static void Close()
    {
        // The statics are cleared before End, so a Close reached again from inside End finds
        // nothing to close.
        SurgeryUIView view = _view;
        _view = null;
        Active = null;
        if (view != null)
        {
            view.End();
            UnityEngine.Object.Destroy(view.gameObject);
        }
    }
}
