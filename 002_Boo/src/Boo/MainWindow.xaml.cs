using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Boo.Controls;
using Boo.Models;
using Boo.ViewModels;

namespace Boo;

public partial class MainWindow
{
    private static readonly IEasingFunction EaseOut = new QuinticEase { EasingMode = EasingMode.EaseOut };
    private readonly DispatcherTimer _bubbleTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly DispatcherTimer _calmTimer = new() { Interval = TimeSpan.FromSeconds(1.8) };
    private MainViewModel? _vm;
    private Explanation? _bubbleItem;

    // Desde 1250 px de ancho el detalle parte en dos columnas y el panel
    // lateral abre a la derecha; más angosto queda debajo, en una sola columna.
    // Sólo corre cuando CAMBIA el tamaño del ScrollViewer.
    private void DetailScroll_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // At exactly 1250 px the layout is already two columns.
        var wide = e.NewSize.Width >= 1250;
        Grid.SetColumn(DetailSide, wide ? 2 : 0);
        Grid.SetRow(DetailSide, wide ? 0 : 1);
        DetailGap.Width = new GridLength(wide ? 40 : 0);
        DetailSideCol.Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        DetailSide.Margin = new Thickness(0, wide ? 6 : 0, 0, 0);
    }

    public MainWindow()
    {
        InitializeComponent();
        _bubbleTimer.Tick += (_, _) => HideBubble();
        // The timer stops itself before calling UpdateGhost, because UpdateGhost does nothing
        // while the timer is running.
        _calmTimer.Tick += (_, _) =>
        {
            _calmTimer.Stop();
            UpdateGhost();
        };
        // Attach unsubscribes from the previous view model, so replacing the DataContext never
        // leaves duplicate handlers.
        DataContextChanged += (_, _) => Attach(DataContext as MainViewModel);
    }

    private void Attach(MainViewModel? vm)
    {
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmChanged;
            _vm.ExplanationArrived -= OnArrived;
        }

        _vm = vm;
        if (vm is null)
        {
            return;
        }

        vm.PropertyChanged += OnVmChanged;
        vm.ExplanationArrived += OnArrived;
        UpdateGhost();
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.ServerRunning) or nameof(MainViewModel.ServerStatus))
        {
            UpdateGhost();
        }
    }

    // Resuena el estado real del servidor, salvo que acabe de entrar algo nuevo
    private void UpdateGhost()
    {
        // While the calm timer runs, the Excited mood holds and server changes wait. Once it ends,
        // UpdateGhost is called again.
        if (_vm is null || _calmTimer.IsEnabled)
        {
            return;
        }

        // Sleeping depends on the status text starting with "Servidor parado". Rewording that
        // message turns the ghost Idle instead.
        HeaderGhost.Mood = _vm.ServerRunning ? GhostMood.Listening
            : _vm.ServerStatus.StartsWith("Servidor parado", StringComparison.Ordinal) ? GhostMood.Sleeping
            : GhostMood.Idle;
    }

    // Parpadeo en la taskbar cuando entra una explicación y la ventana está en segundo plano
    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);

    /// <summary>
    /// Field order and sizes must match the native structure, because it is passed by reference to
    /// FlashWindowEx.
    /// </summary>
    private struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    private void FlashTaskbar()
    {
        var info = new FLASHWINFO
        {
            cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<FLASHWINFO>(),
            hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle,
            dwFlags = 0x00000002 /* FLASHW_TRAY */,
            uCount = 1,   // sin titileo largo: un solo destello
        };
        // The handle is zero until the window has been shown. Flashing is skipped then.
        if (info.hwnd != nint.Zero)
        {
            FlashWindowEx(ref info);
        }
    }

    private void OnArrived(Explanation e)
    {
        // El fantasma resuena con lo que acaba de pasar, y sigue un rato aunque el avisito se cierre solo
        HeaderGhost.Mood = GhostMood.Excited;
        // Stopping and restarting resets the 1.8 s window. A burst of arrivals keeps the ghost
        // Excited until 1.8 s after the last one.
        _calmTimer.Stop();
        _calmTimer.Start();

        _bubbleItem = e;
        BubbleHeading.Text = $"¡Nueva explicación de {e.Agent}!";
        BubbleTitle.Text = e.Title;
        ShowBubble();
        if (!IsActive)
        {
            FlashTaskbar();
        }
        // Tras el render: el container de la fila nueva ya existe y se "cae de lo alto"
        Dispatcher.BeginInvoke(() =>
        {
            if (List.ItemContainerGenerator.ContainerFromItem(e) is ListBoxItem ctr)
            {
                Motion.Enter(ctr, fromY: -10);
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ShowBubble()
    {
        _bubbleTimer.Stop();
        _bubbleTimer.Interval = TimeSpan.FromSeconds(5);   // al salir el puntero se quedó en 2 s
        // A new arrival while the bubble is already showing only swaps the text, with no pop. It
        // also cancels a fade in progress.
        var wasHidden = Bubble.Visibility != Visibility.Visible;

        // el globo ocupa el lugar de la tarjeta de estado, un poco más arriba
        if (Content is UIElement root)
        {
            var origin = StatusCard.TranslatePoint(new Point(0, 0), root);
            Bubble.Margin = new Thickness(origin.X, origin.Y - 10, 0, 0);
            Bubble.Width = StatusCard.ActualWidth;
        }

        // Hidden rather than Collapsed keeps the card's layout space, so the position just
        // measured stays valid.
        StatusCard.Visibility = Visibility.Hidden;
        Bubble.Visibility = Visibility.Visible;
        if (wasHidden)
        {
            Bubble.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = EaseOut });
            if (!GhostView.ReduceMotion)
            {
                var pop = new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(240)) { EasingFunction = EaseOut };
                BubbleScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
                BubbleScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
                BubbleMove.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-6, 0, TimeSpan.FromMilliseconds(240)) { EasingFunction = EaseOut });
            }
        }
        else
        {
            Bubble.BeginAnimation(OpacityProperty, null);
        }
        // Removing the animation brings back the base value, so opacity is set to 1 explicitly.
        Bubble.Opacity = 1;
        // If the pointer is already over the bubble, hiding waits for MouseLeave.
        if (!Bubble.IsMouseOver)
        {
            _bubbleTimer.Start();
        }
    }

    private void HideBubble()
    {
        _bubbleTimer.Stop();
        if (Bubble.Visibility != Visibility.Visible)
        {
            return;
        }

        // Fades from the current opacity, not from 1, so a partly faded bubble does not flash
        // back.
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(140));
        fade.Completed += (_, _) =>
        {
            // If ShowBubble ran during the fade, opacity is back at 1 and the bubble must stay.
            if (!(Bubble.Opacity < 0.01))
            {
                return;
            }

            Bubble.Visibility = Visibility.Collapsed;
            StatusCard.Visibility = Visibility.Visible;
        };
        Bubble.BeginAnimation(OpacityProperty, fade);
    }

    private void Bubble_Click(object sender, MouseButtonEventArgs e)
    {
        if (_vm is not null && _bubbleItem is not null)
        {
            var current = _vm.SelectedProject;
            // The filter switches to the "all" entry only when it would hide the item's project.
            // An "all" filter or a matching project is left as it is.
            if (current is not null && !current.IsAll && !string.Equals(current.Name, _bubbleItem.Project, StringComparison.OrdinalIgnoreCase))
            {
                _vm.SelectedProject = _vm.Projects.FirstOrDefault(x => x.IsAll);
            }

            _vm.Selected = _bubbleItem;
            List.ScrollIntoView(_bubbleItem);
        }
        HideBubble();
    }

    // Mientras el puntero está encima no se esconde solo; al salir, 2 s y se va
    private void Bubble_MouseEnter(object sender, MouseEventArgs e)
    {
        _bubbleTimer.Stop();
    }

    private void Bubble_MouseLeave(object sender, MouseEventArgs e)
    {
        _bubbleTimer.Interval = TimeSpan.FromSeconds(2);
        _bubbleTimer.Start();
    }

    // Ctrl+F pone el foco en la búsqueda; Esc la limpia o cierra el avisito; Ctrl+Enter envía la pregunta
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Exact match: Ctrl+Shift+F or Ctrl+Alt+F do not focus the search.
        var ctrl = Keyboard.Modifiers == ModifierKeys.Control;
        if (ctrl && e.Key == Key.F)
        {
            Search.Focus();
            Search.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && Search.IsKeyboardFocused && Search.Text.Length > 0)
        {
            Search.Clear();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && Bubble.Visibility == Visibility.Visible)
        {
            // Esc hides the bubble at once, with no fade. Clearing the animation first lets
            // Collapsed stick.
            Bubble.BeginAnimation(OpacityProperty, null);
            Bubble.Visibility = Visibility.Collapsed;
            StatusCard.Visibility = Visibility.Visible;
            e.Handled = true;
        }
        else if (ctrl && e.Key == Key.Enter && QuestionBox.IsKeyboardFocused && _vm is not null)
        {
            if (_vm.AskQuestionCommand.CanExecute(null))
            {
                _vm.AskQuestionCommand.Execute(null);
            }

            // Marked handled even when the command cannot run, so Ctrl+Enter never reaches the
            // box.
            e.Handled = true;
        }

        base.OnPreviewKeyDown(e);
    }
}

public static class Program
{
    [STAThread]
    public static void Main()
    {
        // Velopack PRIMERO: atiende sus ganchos de instalación y desinstalación
        // antes de que arranque WPF. Al desinstalar se quita el acceso directo.
        Velopack.VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => Boo.Services.StartMenuShortcut.Remove())
            .Run();
        var app = new Boo.App();
        app.InitializeComponent();
        app.Run();
    }
}
