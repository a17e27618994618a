// Stand-in for the WinForms DPI members that net48 and Mono's WinForms lack: Control.DeviceDpi (read from the
// control's Graphics), DpiChangedEventArgs, and the Form.DpiChanged event, which is wired only where the
// running WinForms has it (Mono raises no DPI change). Also FolderBrowserDialog.UseDescriptionForTitle,
// which those dialogs have no title to apply to.
using System.Linq.Expressions;

namespace System.Windows.Forms;

public sealed class DpiChangedEventArgs : EventArgs;

internal static class WinFormsDpi
{
    extension(Control control)
    {
        public int DeviceDpi
        {
            get
            {
                using var graphics = control.CreateGraphics();
                return (int)Math.Round(graphics.DpiX);
            }
        }
    }

    extension(Form form)
    {
        public void WireDpiChanged(EventHandler<DpiChangedEventArgs> handler)
        {
            var dpiChanged = typeof(Form).GetEvent("DpiChanged");
            if (dpiChanged?.EventHandlerType is not { } type) return;
            var parameters = type.GetMethod("Invoke")!.GetParameters()
                .Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
            var call = Expression.Invoke(Expression.Constant(handler), parameters[0],
                Expression.New(typeof(DpiChangedEventArgs)));
            dpiChanged.AddEventHandler(form, Expression.Lambda(type, call, parameters).Compile());
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}
