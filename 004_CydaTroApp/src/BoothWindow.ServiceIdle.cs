using CydaTro.Core.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace CydaTro.App;

/// <summary>Servicemenu-inactiviteit en beveiligingswatchdog.</summary>
public partial class BoothWindow
{
    /// <summary>
    /// Servicemenu-timeout uit de datamap: de ingestelde minuten lezen, met de
    /// standaard als ze ontbreken, ongeldig zijn of niet te lezen zijn.
    /// </summary>
    private static TimeSpan ServiceIdleTimeout()
    {
        // Any read error falls back to the default, so a broken file never keeps the menu open.
        try
        {
            var path = System.IO.Path.Combine(CydaTro.Infrastructure.Storage.AppPaths.DataDirectory, "service-menu-idle-minutes.txt");
            return CydaTro.Core.Runtime.ServiceMenuIdlePolicy.Parse(System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null);
        }
        catch
        {
            return CydaTro.Core.Runtime.ServiceMenuIdlePolicy.Default;
        }
    }

    /// <summary>
    /// Inactiviteitswatchdog: een vergeten servicemenu op een openbare booth sluit
    /// vanzelf. <see cref="ServiceMenuIdlePolicy"/> bepaalt na hoeveel tijd zonder
    /// toetsaanslag, muisklik of aanraking het menu sluit; <see cref="ServiceOperationInFlight"/>
    /// houdt het open zolang er werk loopt. Geconfigureerd via service-menu-idle-minutes.txt.
    /// </summary>
    private void StartServiceIdleWatch()
    {
        // Class handlers apply to every Window and cannot be removed, so they are registered only
        // once.
        if (!_serviceIdleHandlersRegistered)
        {
            // Eén statische registratie voor álle vensters; de laatste-interactietijd
            // staat op het venster.
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent, new KeyEventHandler((_, _) => NoteOperatorInput()), true);
            // The final true also receives events that a control has already marked handled.
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler((_, _) => NoteOperatorInput()), true);
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler((_, _) => NoteOperatorInput()), true);
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>((_, _) => NoteOperatorInput()), true);
            // Muisbeweging telt alleen met ingedrukte linkerknop; een losse beweging niet.
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseMoveEvent, new MouseEventHandler((_, ev) => { if (ev.LeftButton == MouseButtonState.Pressed) NoteOperatorInput(); }), true);
            _serviceIdleHandlersRegistered = true;
        }
        // A fresh start counts as interaction, so a reopened menu does not close immediately.
        _serviceLastInteraction = DateTimeOffset.UtcNow;
        // One timer is reused. A 1 s tick at Background priority yields to input and rendering.
        _serviceIdleTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
            (_, _) => ServiceIdleTick(), Dispatcher);
        _serviceIdleTimer.Start();
    }

    /// <summary>
    /// Operatorinvoer: de laatste-interactietijd van elk boothvenster bijwerken.
    /// </summary>
    private static void NoteOperatorInput()
    {
        // Application.Current is null during shutdown; an empty collection then updates nothing.
        foreach (Window w in System.Windows.Application.Current?.Windows ?? new System.Windows.WindowCollection())
            if (w is BoothWindow b) b._serviceLastInteraction = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Any running job keeps the menu open, e.g. a pending payment or an open PIN prompt.
    /// </summary>
    private bool ServiceOperationInFlight()
    {
        var gate = CurrentConfigGate();
        return gate.NativeWorkBusy
            || gate.PaymentPending
            || _activity.MaintenanceActive
            || _toolMaintenanceLock
            || _cameraRefreshInProgress
            || ServicePinPromptActive
            || _serviceDesignBusy;
    }

    private void ServiceIdleTick()
    {
        // The panel was hidden by another path, so the watch stops itself.
        if (ServicePanel.Visibility != Visibility.Visible)
        {
            StopServiceIdleWatch();
            return;
        }
        // While the desktop is paused no decision is made, but the timer keeps ticking.
        if (_desktopPaused) return;
        // The timeout is re-read every tick, so an edited file takes effect without a restart.
        var d = ServiceMenuIdlePolicy.Decide(_serviceLastInteraction, DateTimeOffset.UtcNow, ServiceIdleTimeout(), ServiceOperationInFlight());
        switch (d.Action)
        {
            case ServiceMenuIdleAction.Warn:
                // Rounded up so 0.4 s shows as 1 s, never 0 s before the close.
                ServiceIdleWarningText.Text = $"Servicemenu sluit over {Math.Ceiling(d.Remaining.TotalSeconds)} s wegens inactiviteit. Tik of druk op een toets om open te houden.";
                ServiceIdleWarningText.Visibility = Visibility.Visible;
                break;
            case ServiceMenuIdleAction.Close:
                AppendRuntimeLog("Servicemenu gesloten na operator-inactiviteit.");
                CloseServiceMenuAfterIdle();
                break;
            default:
                // Input after a warning falls through to here and hides it.
                if (ServiceIdleWarningText.Visibility == Visibility.Visible)
                    ServiceIdleWarningText.Visibility = Visibility.Collapsed;
                break;
        }
    }

    private void StopServiceIdleWatch()
    {
        _serviceIdleTimer?.Stop();
        ServiceIdleWarningText.Visibility = Visibility.Collapsed;
    }

    /// <summary>Het servicepaneel sluiten na inactiviteit.</summary>
    private void CloseServiceMenuAfterIdle()
    {
        if (_desktopPaused) return;
        // The timer stops first, so no further tick can act on a closing menu.
        StopServiceIdleWatch();
        _servicePinPrompt?.Cancel();
        // The grant is dropped and PINs are cleared before the panel is hidden, so reopening
        // always starts locked and empty.
        _serviceGrant = null;
        ClearServiceSensitiveInputs();
        ServicePanel.Visibility = Visibility.Collapsed;
        RestoreOnlineKiosk();
        OnNativeServicePanelClosed();
        OnServiceMenuClosedByOperator();
    }

    private void ClearServiceSensitiveInputs()
    {
        // Ingevoerde PIN's niet laten staan na het sluiten.
        foreach (var box in FindVisualChildren<PasswordBox>(ServicePanel)) box.Clear();
    }

    /// <summary>
    /// Walks the logical tree depth-first; children that are not DependencyObjects, such as text
    /// content, are skipped.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is T typed) yield return typed;
            foreach (var nested in FindVisualChildren<T>(child)) yield return nested;
        }
    }
}
