/*
 * Code-behind for the main window that turns view-model events into animations, keyboard
 * shortcuts, dialogs and scrolling. The constructor subscribes every handler once, capturing the
 * MainVm it finds in DataContext at that moment, and the handlers and helpers below work through
 * that instance. Tour steps are placed by measuring a named element against TourLayer, and search
 * hits navigate first and then scroll or spotlight once layout has settled. Programmatic scrolling
 * animates an attached property on the ScrollViewer, and the shared _jumping flag keeps
 * OnViewScrolled from overwriting ActiveAnchor while such a jump is in flight.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ObvoLia.App.ViewModels;
using ObvoLia.App.Services;

namespace ObvoLia.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Animatable progress value driving the overlay bar: the callback copies it into
    /// OvBarScale.ScaleX and writes a whole-number percentage, so 0.437 shows as "44%". Animating
    /// this property rather than the scale directly keeps the bar and the text in step on every
    /// frame.
    /// </summary>
    public static readonly DependencyProperty OvShownProperty = DependencyProperty.Register("OvShown", typeof(double), typeof(MainWindow), new PropertyMetadata(0.0, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        MainWindow mainWindow = (MainWindow)d;
        double progress = (double)e.NewValue;
        mainWindow.OvBarScale.ScaleX = progress;
        mainWindow.OvPct.Text = $"{Math.Round(progress * 100.0):0}%";
    }));

    /// <summary>
    /// ScrollViewer.VerticalOffset is read-only and cannot be animated, so this attached double is
    /// animated instead and its change callback forwards each new value to ScrollToVerticalOffset.
    /// </summary>
    private static readonly DependencyProperty ScrollAnimProperty = DependencyProperty.RegisterAttached("ScrollAnim", typeof(double), typeof(MainWindow), new PropertyMetadata(0.0, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ScrollViewer)d).ScrollToVerticalOffset((double)e.NewValue);
    }));

    /// <summary>
    /// True while ScrollToElement's animation runs; OnViewScrolled returns early during that time
    /// so the anchor chosen by the jump is not replaced by intermediate scroll positions.
    /// </summary>
    private bool _jumping;

    public double OvShown
    {
        get
        {
            return (double)GetValue(OvShownProperty);
        }
        set
        {
            SetValue(OvShownProperty, value);
        }
    }

    public MainWindow()
    {
        InitializeComponent();
        // Registers a static callback so sign-in prompts raised from Entitlement open the login
        // window.
        Entitlement.AskSignIn = () => LoginWindow.Ask(null);
        // Covers a MainVm assigned after construction, but only the restart prompt is wired here;
        // every other handler below is attached only through the check that follows.
        DataContextChanged += delegate
        {
            if (DataContext is MainVm mainVm)
            {
                mainVm.RestartPromptRequested += delegate
                {
                    // Dispatcher.Invoke marshals the prompt onto the UI thread and blocks the
                    // raising thread until the dialog returns.
                    Dispatcher.Invoke(AskRestart);
                };
            }
        };
        // When DataContext is not already a MainVm at construction time, the constructor stops
        // here and none of the later subscriptions are made.
        if (base.DataContext is not MainVm vm)
        {
            return;
        }
        vm.RestartPromptRequested += delegate
        {
            Dispatcher.Invoke(AskRestart);
        };
        Closing += delegate
        {
            // Calls Shutdown on vm.Gs with a reason string when the window starts closing.
            vm.Gs.Shutdown("app closed");
        };
        vm.Boost.SurveyNeeded += delegate(ObvoLia.NetBoost.Boost.SessionRecord r)
        {
            // ApplicationIdle priority holds the survey dialog back until pending layout and input
            // work has been processed.
            Dispatcher.BeginInvoke(() =>
            {
                BoostSurveyWindow.Ask(r);
            }, DispatcherPriority.ApplicationIdle);
        };
        Loaded += async delegate
        {
            if (BoostVm.AutoStart)
            {
                // Runs only when the static BoostVm.AutoStart flag is set, after the window has
                // loaded.
                await vm.Boost.StartupAsync();
            }
        };
        Storyboard tourLoop = (Storyboard)TourLayer.Resources["TourLoop"];
        // Opening the tour starts the looping storyboard and snaps into place; moving to another
        // step animates to it; closing stops the loop.
        vm.Tour.PropertyChanged += delegate(object _, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsOpen")
            {
                if (vm.Tour.IsOpen)
                {
                    tourLoop.Begin(TourLayer, isControllable: true);
                    PlaceTour(vm.Tour, instant: true);
                }
                else
                {
                    tourLoop.Stop(TourLayer);
                }
            }
            else if (e.PropertyName == "Index" && vm.Tour.IsOpen)
            {
                PlaceTour(vm.Tour, instant: false);
            }
        };
        // A resize moves target elements, so an open tour is re-placed instantly rather than
        // animated.
        SizeChanged += delegate
        {
            if (vm.Tour.IsOpen)
            {
                PlaceTour(vm.Tour, instant: true);
            }
        };
        vm.Search.PropertyChanged += delegate(object _, PropertyChangedEventArgs e)
        {
            // Only the opening edge animates: the card fades in, drops 14 px into place and grows
            // from 97 percent, all over 0.28 s.
            if (e.PropertyName == "IsOpen" && vm.Search.IsOpen)
            {
                TimeSpan duration = TimeSpan.FromSeconds(0.28);
                QuinticEase ease = new QuinticEase
                {
                    EasingMode = EasingMode.EaseOut
                };
                SearchCard.BeginAnimation(FrameworkElement.OpacityProperty, new DoubleAnimation(0.0, 1.0, duration)
                {
                    EasingFunction = ease
                });
                SearchMove.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-14.0, 0.0, duration)
                {
                    EasingFunction = ease
                });
                SearchScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.97, 1.0, duration)
                {
                    EasingFunction = ease
                });
                SearchScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.97, 1.0, duration)
                {
                    EasingFunction = ease
                });
                // Focus is queued at Input priority so it runs after the current property-change
                // handling instead of inside it.
                base.Dispatcher.BeginInvoke(() =>
                {
                    SearchBox.Focus();
                    Keyboard.Focus(SearchBox);
                }, DispatcherPriority.Input);
            }
        };
        vm.Search.Activated += delegate(SearchHit hit)
        {
            // Navigates first; the queued callback runs at Loaded priority and forces a layout
            // pass so the new view's elements exist and have positions before the anchor jump,
            // card focus or hit action run, in that order.
            vm.Go(hit.View, hit.Filter);
            base.Dispatcher.BeginInvoke(() =>
            {
                UpdateLayout();
                if (hit.Anchor != null)
                {
                    JumpTo(hit.Anchor);
                }
                if (hit.Tweak != null)
                {
                    FocusCard(hit.Tweak);
                }
                hit.Run?.Invoke();
            }, DispatcherPriority.Loaded);
        };
        base.PreviewKeyDown += delegate(object _, KeyEventArgs e)
        {
            // Keyboard.Modifiers must equal Control exactly, so Ctrl+Shift+F does not open search;
            // the shortcut is ignored while the tour or search is already open.
            if (!vm.Tour.IsOpen && !vm.Search.IsOpen && Keyboard.Modifiers == ModifierKeys.Control && (e.Key == Key.F || e.Key == Key.K))
            {
                vm.OpenSearch();
                e.Handled = true;
            }
            else if (vm.Tour.IsOpen)
            {
                // While the tour is open, Right and Enter advance, Left goes back, Escape
                // finishes, and every other key passes through unhandled.
                switch (e.Key)
                {
                    case Key.Right:
                    case Key.Return:
                        vm.Tour.Next();
                        e.Handled = true;
                        break;
                    case Key.Left:
                        vm.Tour.BackCmd.Execute(null);
                        e.Handled = true;
                        break;
                    case Key.Escape:
                        vm.Tour.Finish();
                        e.Handled = true;
                        break;
                }
            }
        };
        // AddHandler catches ScrollChanged bubbling from any ScrollViewer inside Views, so one
        // handler tracks whichever view is showing.
        Views.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnViewScrolled));
        vm.PropertyChanged += delegate(object _, PropertyChangedEventArgs e)
        {
            // A NavKey change marks a view switch and replays the entrance animation.
            if (e.PropertyName == "NavKey")
            {
                PlayViewIn();
            }
        };
        // All four storyboards come from Overlay.Resources and run against Overlay as controllable
        // so they can be stopped individually.
        Storyboard spin = OverlayStoryboard("OverlaySpin");
        Storyboard cardIn = OverlayStoryboard("OverlayIn");
        Storyboard cardOut = OverlayStoryboard("OverlayOut");
        Storyboard done = OverlayStoryboard("OverlayDone");
        vm.Ov.PropertyChanged += delegate(object _, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsOpen":
                    if (vm.Ov.IsOpen)
                    {
                        // Reopening clears any finished state: BeginAnimation with null removes
                        // the running progress animation so the local reset to 0 actually takes
                        // effect.
                        done.Stop(Overlay);
                        BeginAnimation(OvShownProperty, null);
                        OvShown = 0.0;
                        cardIn.Begin(Overlay, isControllable: true);
                        spin.Begin(Overlay, isControllable: true);
                    }
                    else
                    {
                        spin.Stop(Overlay);
                        done.Stop(Overlay);
                        cardOut.Stop(Overlay);
                        cardIn.Stop(Overlay);
                    }
                    break;
                case "Progress":
                    {
                        DependencyProperty property = OvShownProperty;
                        // No From value is given, so each update eases from the currently shown
                        // value to the new Progress over 0.35 s instead of restarting at 0.
                        DoubleAnimation animation = new DoubleAnimation(vm.Ov.Progress, TimeSpan.FromSeconds(0.35))
                        {
                            EasingFunction = new QuinticEase
                            {
                                EasingMode = EasingMode.EaseOut
                            }
                        };
                        BeginAnimation(property, animation);
                        break;
                    }
                case "Complete":
                    // On completion the spinner stops and the done storyboard plays; Closing later
                    // plays the card-out storyboard, and closing stops all four.
                    if (vm.Ov.Complete)
                    {
                        spin.Stop(Overlay);
                        done.Begin(Overlay, isControllable: true);
                    }
                    break;
                case "Closing":
                    if (vm.Ov.Closing)
                    {
                        cardOut.Begin(Overlay, isControllable: true);
                    }
                    break;
            }
        };
    }

    private void RestartChip_Click(object sender, RoutedEventArgs e)
    {
        AskRestart();
    }

    /// <summary>
    /// Work is deferred at Loaded priority and re-checks IsOpen, because the tour may have closed
    /// before the callback runs.
    /// </summary>
    private void PlaceTour(TourVm tour, bool instant)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (tour.IsOpen)
            {
                TourLayer.UpdateLayout();
                Size layerSize = new Size(TourLayer.ActualWidth, TourLayer.ActualHeight);
                TourStep current = tour.Current;
                Rect rect;
                // The highlight is the target's bounds in TourLayer coordinates, widened by 6 px
                // on each side; a missing, unnamed or hidden target gives a zero-size rect at the
                // layer centre.
                if (current.Target != null && FindName(current.Target) is FrameworkElement frameworkElement && frameworkElement.IsVisible)
                {
                    rect = frameworkElement.TransformToVisual(TourLayer).TransformBounds(new Rect(frameworkElement.RenderSize));
                    rect.Inflate(6.0, 6.0);
                }
                else
                {
                    rect = new Rect(layerSize.Width / 2.0, layerSize.Height / 2.0, 0.0, 0.0);
                }
                // Measuring with the fixed width and unlimited height yields the card's natural
                // height for the current step text.
                TourCard.Measure(new Size(TourCard.Width, double.PositiveInfinity));
                Size cardSize = new Size(TourCard.Width, TourCard.DesiredSize.Height);
                // Placement rules in order: no target centres the card; a target ending left of
                // x=260 puts the card 18 px to its right; a target starting above y=110 puts it 16
                // px below, right-aligned with the target; otherwise it goes right if it fits,
                // else left. Example: layer 1000x700, card 320x180, target Left 700 Right 900 Top
                // 300 Height 40: 1238 exceeds 1000, so X = max(12, 362) = 362 and Y = Clamp(230,
                // 12, 508) = 230.
                Point point = ((!(rect.Width <= 0.0)) ? ((rect.Right < 260.0) ? new Point(rect.Right + 18.0, Clamp(rect.Top + rect.Height / 2.0 - cardSize.Height / 2.0, 12.0, layerSize.Height - cardSize.Height - 12.0)) : ((rect.Top < 110.0) ? new Point(Clamp(rect.Right - cardSize.Width, 12.0, layerSize.Width - cardSize.Width - 12.0), rect.Bottom + 16.0) : new Point((rect.Right + 18.0 + cardSize.Width < layerSize.Width) ? (rect.Right + 18.0) : Math.Max(12.0, rect.Left - cardSize.Width - 18.0), Clamp(rect.Top + rect.Height / 2.0 - cardSize.Height / 2.0, 12.0, layerSize.Height - cardSize.Height - 12.0)))) : new Point((layerSize.Width - cardSize.Width) / 2.0, (layerSize.Height - cardSize.Height) / 2.0));
                // Zero duration makes every animation below jump straight to its end value.
                TimeSpan duration = TimeSpan.FromSeconds(instant ? 0.0 : 0.45);
                QuinticEase ease = new QuinticEase
                {
                    EasingMode = EasingMode.EaseOut
                };
                TourHole.BeginAnimation(RectangleGeometry.RectProperty, new RectAnimation(rect, duration)
                {
                    EasingFunction = ease
                });
                // The ring is hidden for the centred no-target case, while the cut-out hole still
                // animates to the zero-size rect.
                TourRing.Visibility = ((rect.Width > 0.0) ? Visibility.Visible : Visibility.Hidden);
                TourRing.BeginAnimation(Canvas.LeftProperty, EasedTo(rect.Left, duration, ease));
                TourRing.BeginAnimation(Canvas.TopProperty, EasedTo(rect.Top, duration, ease));
                TourRing.BeginAnimation(FrameworkElement.WidthProperty, EasedTo(Math.Max(0.0, rect.Width), duration, ease));
                TourRing.BeginAnimation(FrameworkElement.HeightProperty, EasedTo(Math.Max(0.0, rect.Height), duration, ease));
                TourCard.BeginAnimation(Canvas.LeftProperty, EasedTo(point.X, duration, ease));
                TourCard.BeginAnimation(Canvas.TopProperty, EasedTo(point.Y, duration, ease));
                // The body re-fades and rises 10 px on every placement, so each step's text reads
                // as newly shown.
                TimeSpan fadeDuration = TimeSpan.FromSeconds(0.35);
                TourBody.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.0, 1.0, fadeDuration)
                {
                    EasingFunction = ease
                });
                TourBodyMove.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10.0, 0.0, fadeDuration)
                {
                    EasingFunction = ease
                });
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Walks visual parents starting above the element, so an element that is itself a ScrollViewer
    /// yields its enclosing scroller; returns null when none exists.
    /// </summary>
    private static ScrollViewer? ScrollerOf(DependencyObject el)
    {
        for (DependencyObject parent = VisualTreeHelper.GetParent(el); parent != null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is ScrollViewer result)
            {
                return result;
            }
        }
        return null;
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        SearchVm search = ((MainVm)base.DataContext).Search;
        // Up and Down move the selection, Enter activates with null instead of a specific hit, and
        // Escape closes.
        switch (e.Key)
        {
            case Key.Down:
                search.Move(1);
                e.Handled = true;
                break;
            case Key.Up:
                search.Move(-1);
                e.Handled = true;
                break;
            case Key.Return:
                search.Activate(null);
                e.Handled = true;
                break;
            case Key.Escape:
                search.Close();
                e.Handled = true;
                break;
        }
        // Any handled key scrolls the selected result into view so keyboard movement never leaves
        // the selection off screen.
        if (e.Handled && SearchList.SelectedItem != null)
        {
            SearchList.ScrollIntoView(SearchList.SelectedItem);
        }
    }

    private void SearchItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBoxItem listBoxItem && listBoxItem.DataContext is SearchHit hit)
        {
            ((MainVm)base.DataContext).Search.Activate(hit);
        }
    }

    private void FocusCard(TweakVm t)
    {
        // Forces layout so the card containers exist; if none is found for the item, scrolling is
        // skipped but the card is still spotlighted.
        UpdateLayout();
        if (AncCards.ItemContainerGenerator.ContainerFromItem(t) is FrameworkElement el)
        {
            ScrollToElement(el);
        }
        t.Spotlight();
    }

    private void Jump_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { CommandParameter: string target })
        {
            JumpTo(target);
        }
    }

    public void JumpTo(string target)
    {
        // Targets are resolved by XAML name; missing or invisible elements are ignored, and a
        // collapsed Expander is opened before scrolling.
        if (FindName(target) is not FrameworkElement frameworkElement || !frameworkElement.IsVisible)
        {
            return;
        }
        if (frameworkElement is Expander expander && !expander.IsExpanded)
        {
            expander.IsExpanded = true;
        }
        ScrollToElement(frameworkElement, target);
    }

    private void ScrollToElement(FrameworkElement el, string? target = null)
    {
        ScrollViewer? scroller = ScrollerOf(el);
        if (scroller == null)
        {
            return;
        }
        // Destination is the element's top inside the scroller's viewport plus the current offset,
        // minus 6 px of breathing room, floored at 0 and later capped at ScrollableHeight.
        // Example: element at viewport y=420 with offset 100 gives 514; with ScrollableHeight 480
        // the scroll stops at 480.
        double targetOffset = Math.Max(0.0, el.TransformToVisual(scroller).Transform(default(Point)).Y + scroller.VerticalOffset - 6.0);
        if (target != null)
        {
            ((MainVm)base.DataContext).ActiveAnchor = target;
        }
        _jumping = true;
        // Seeds the attached property with the real current offset so the animation starts from
        // where the view is, not from a stale value.
        scroller.SetValue(ScrollAnimProperty, scroller.VerticalOffset);
        DoubleAnimation doubleAnimation = new DoubleAnimation(scroller.VerticalOffset, Math.Min(targetOffset, scroller.ScrollableHeight), TimeSpan.FromSeconds(0.5))
        {
            EasingFunction = new QuinticEase
            {
                EasingMode = EasingMode.EaseOut
            }
        };
        double dest = doubleAnimation.To.GetValueOrDefault();
        // After finishing, the end value is stored locally and the animation removed, so the
        // property no longer holds the animated value and the next jump can seed it again; only
        // then is _jumping cleared.
        doubleAnimation.Completed += delegate
        {
            scroller.SetValue(ScrollAnimProperty, dest);
            scroller.BeginAnimation(ScrollAnimProperty, null);
            _jumping = false;
        };
        scroller.BeginAnimation(ScrollAnimProperty, doubleAnimation);
    }

    private void OnViewScrolled(object sender, ScrollChangedEventArgs e)
    {
        // Zero vertical change covers horizontal scrolls and layout-only notifications, which
        // never move the active anchor.
        if (_jumping || e.VerticalChange == 0.0 || e.OriginalSource is not ScrollViewer scroller)
        {
            return;
        }
        MainVm mainVm = (MainVm)base.DataContext;
        string? text = null;
        // Anchors are checked in list order: the first visible one in this scroller seeds the
        // result, and each later one whose top sits within 80 px of the viewport top replaces it,
        // so the last passed heading wins.
        foreach (MainVm.Anchor anchor in mainVm.Anchors)
        {
            if (FindName(anchor.Target) is FrameworkElement frameworkElement && frameworkElement.IsVisible && ScrollerOf(frameworkElement) == scroller && (frameworkElement.TransformToVisual(scroller).Transform(default(Point)).Y <= 80.0 || text == null))
            {
                text = anchor.Target;
            }
        }
        // Within 2 px of the bottom the last visible anchor is forced, so short final sections
        // that never reach the top still become active.
        if (scroller.VerticalOffset >= scroller.ScrollableHeight - 2.0 && mainVm.Anchors.LastOrDefault((MainVm.Anchor a) => FindName(a.Target) is FrameworkElement { IsVisible: not false }) is MainVm.Anchor last)
        {
            text = last.Target;
        }
        if (text != null)
        {
            mainVm.ActiveAnchor = text;
        }
    }

    private void PlayViewIn()
    {
        // Installs a TranslateTransform when Views has none of that type, replacing any other
        // transform, so the slide below has something to animate.
        if (Views.RenderTransform is not TranslateTransform { } translate)
        {
            Views.RenderTransform = translate = new TranslateTransform();
        }
        CubicEase ease = new CubicEase
        {
            EasingMode = EasingMode.EaseOut
        };
        TimeSpan duration = TimeSpan.FromSeconds(0.3);
        Views.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.0, 1.0, duration)
        {
            EasingFunction = ease
        });
        PageHeader.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.0, 1.0, duration)
        {
            EasingFunction = ease
        });
        // The header slide runs only if the header already uses a TranslateTransform; its fade
        // plays either way.
        if (PageHeader.RenderTransform is TranslateTransform)
        {
            PageHeader.RenderTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-8.0, 0.0, duration)
            {
                EasingFunction = ease
            });
        }
        translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(6.0, 0.0, duration)
        {
            EasingFunction = ease
        });
    }

    private void Min_Click(object sender, RoutedEventArgs e)
    {
        base.WindowState = WindowState.Minimized;
    }

    private void Max_Click(object sender, RoutedEventArgs e)
    {
        base.WindowState = ((base.WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // Adds 7 px padding inside the frame only while maximized and removes it on restore.
        Frame.Padding = ((base.WindowState == WindowState.Maximized) ? new Thickness(7.0) : new Thickness(0.0));
    }

    private void AskRestart()
    {
        MainVm mainVm = (MainVm)base.DataContext;
        // Yes runs RestartNowCmd; No leaves the pending count and the top-bar chip in place, and
        // RestartChip_Click can show this prompt again later.
        if (MessageBox.Show($"{mainVm.RestartPending} applied change(s) need a restart to take effect.\n\nRestart now? (5 second delay, saves nothing for you)\n\nChoose No to restart later: the chip in the top bar stays until you do.", "Restart pending", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            mainVm.RestartNowCmd.Execute(null);
        }
    }

    internal static double Clamp(double v, double lo, double hi)
    {
        // The upper bound is raised to lo when hi is below it, so lo wins when the card is larger
        // than the room: Clamp(50, 12, 5) returns 12, while Clamp(300, 12, 200) returns 200.
        return Math.Max(lo, Math.Min(v, Math.Max(lo, hi)));
    }

    private Storyboard OverlayStoryboard(string k)
    {
        // Throws InvalidCastException if the key holds a non-Storyboard resource.
        return (Storyboard)Overlay.Resources[k];
    }

    private static DoubleAnimation EasedTo(double v, TimeSpan duration, QuinticEase ease)
    {
        // With only a To value the animation starts from the property's current value, which lets
        // tour moves continue smoothly from wherever the previous animation left off.
        return new DoubleAnimation(v, duration)
        {
            EasingFunction = ease
        };
    }
}
