/*
 * Builds the message feed lists and keeps the window's colors, type size and focus behavior in
 * step with the user's preferences. CreateVirtualizedFeedList makes a recycling ListBox with an
 * item template bound to each FeedEntry's author, text and audio buttons. In the DM feed, a
 * DataTrigger places each message's bubble on the left or the right. ApplyThemeAndTypography
 * writes palette brushes into window resources that those templates reference dynamically and
 * rebuilds the implicit styles. It then walks the element tree through ApplyStyleRecursive and
 * ApplyStyleToNode to set colors, sizes and heading levels by Tag. InstallFocusMask records when
 * the user last acted and cancels some focus moves that no recent input explains, unless they run
 * inside RunAllowedFocusChange.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        // Lista virtualizada para o histórico de mensagens. No feed de DM, um
        // DataTrigger destaca mensagens próprias (bolha DmOwn alinhada à direita)
        // de mensagens recebidas (alinhadas à esquerda).
        private ListBox CreateVirtualizedFeedList(System.Collections.ObjectModel.ObservableCollection<FeedEntry> source, string accessibleName)
        {
            // ItemsSource is the live collection, so adding or removing FeedEntry objects updates
            // the list without rebuilding it.
            ListBox lb = new ListBox
            {
                ItemsSource = source,
                BorderThickness = new Thickness(2),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // Recycling reuses item containers as the user scrolls, so everything a row shows must
            // come from bindings or triggers in the template below; a value set directly on one
            // container would show up on whatever entry reuses it later.
            VirtualizingPanel.SetIsVirtualizing(lb, true);
            VirtualizingPanel.SetVirtualizationMode(lb, VirtualizationMode.Recycling);
            // Item-based scrolling is needed for the panel to virtualize; with pixel scrolling the
            // list would realize every item.
            ScrollViewer.SetCanContentScroll(lb, true);
            // This name is what a screen reader announces for the list itself; each row gets its
            // own name from the container style further down.
            AutomationProperties.SetName(lb, accessibleName);

            // Default look for non-DM feeds is a full-width rounded card; the DM branch replaces
            // this factory entirely rather than editing it.
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(2));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            borderFactory.SetValue(Border.PaddingProperty, new Thickness(10));
            borderFactory.SetValue(Border.MarginProperty, new Thickness(0, 4, 0, 4));
            borderFactory.SetResourceReference(Border.BackgroundProperty, "BrushSurfaceAlt");
            borderFactory.SetResourceReference(Border.BorderBrushProperty, "BrushBorder");

            // Reference equality, not content: only the exact _dmFeed collection instance gets the
            // chat layout, even if another collection holds the same entries.
            bool isDm = ReferenceEquals(source, _dmFeed);
            if (isDm)
            {
                // Bolha alinhada à esquerda por padrão; mensagens próprias são
                // alinhadas à direita via DataTrigger.
                ScrollViewer.SetHorizontalScrollBarVisibility(lb, ScrollBarVisibility.Disabled);
                // With the horizontal scrollbar disabled just above, items are held to the list's
                // width, so long messages wrap instead of widening the row.
                lb.BorderThickness = new Thickness(0);
                lb.Padding = new Thickness(6);
                // ApplyStyleToNode looks for this Tag to give the DM list its BrushDmHistory
                // background instead of the page color.
                lb.Tag = "dmHistory";

                // The name "bubble" is what the DataTrigger setters below use as TargetName, so
                // renaming it here means renaming it there too.
                borderFactory = new FrameworkElementFactory(typeof(Border), "bubble");
                borderFactory.SetValue(Border.HorizontalAlignmentProperty, HorizontalAlignment.Left);
                // Cantos pontiagudos no canto da ponta da bolha (sentido sempre esquerdo
                // para o que o outro manda, direito para o que você manda).
                borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(2, 12, 12, 12));
                // The 20 on the right leaves a gap on the side opposite the sender; the outgoing
                // trigger moves it to the left, so no bubble spans the full width.
                borderFactory.SetValue(Border.MarginProperty, new Thickness(0, 3, 20, 3));
                borderFactory.SetValue(Border.PaddingProperty, new Thickness(10, 6, 10, 6));
                borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                // Resource references rather than fixed brushes, so a later theme change that
                // replaces these keys repaints bubbles already on screen.
                borderFactory.SetResourceReference(Border.BackgroundProperty, "BrushSurface");
                borderFactory.SetResourceReference(Border.BorderBrushProperty, "BrushBorder");
            }

            // Conteúdo dentro da bolha: Autor em negrito + Texto com quebra de linha
            var panelFactory = new FrameworkElementFactory(typeof(StackPanel));
            var authorFactory = new FrameworkElementFactory(typeof(TextBlock));
            // Bindings resolve against the FeedEntry that is the DataContext of each generated
            // item.
            authorFactory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Author"));
            authorFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            authorFactory.SetResourceReference(TextBlock.ForegroundProperty, "BrushTextMain");
            panelFactory.AppendChild(authorFactory);

            var textFactory = new FrameworkElementFactory(typeof(TextBlock));
            textFactory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Text"));
            textFactory.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            textFactory.SetValue(TextBlock.MarginProperty, new Thickness(0, 4, 0, 4));
            textFactory.SetResourceReference(TextBlock.ForegroundProperty, "BrushTextMain");
            panelFactory.AppendChild(textFactory);

            // Botões de ação visíveis para entradas com áudio. Mantê-los visíveis é
            // mais útil para usuários de teclado/leitor de tela do que depender apenas
            // de menu de contexto invisível: Tab navega, Espaço/Enter aciona.
            var actionPanel = new FrameworkElementFactory(typeof(WrapPanel));
            // BooleanToVisibilityConverter gives Collapsed when IsAudio is false, so text-only
            // entries take no room for the buttons.
            actionPanel.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding("IsAudio")
            {
                Converter = new System.Windows.Controls.BooleanToVisibilityConverter()
            });
            // A button's DataContext is the FeedEntry of its row, so the handler finds its entry
            // through the sender. Playback is started without awaiting it, and a sender with any
            // other context does nothing.
            AddFeedActionButton(actionPanel, "Reproduzir / Pausar", (s, e) => { if ((s as FrameworkElement)?.DataContext is FeedEntry en) PlayFeedAudioAsync(en); });
            // All three speed buttons go through SetEntrySpeed, which stores the speed on the
            // entry and changes live audio only when that entry is the one playing.
            AddFeedActionButton(actionPanel, "1x", (s, e) => SetEntrySpeed(s, 1.0));
            AddFeedActionButton(actionPanel, "1.5x", (s, e) => SetEntrySpeed(s, 1.5));
            AddFeedActionButton(actionPanel, "2x", (s, e) => SetEntrySpeed(s, 2.0));
            AddFeedActionButton(actionPanel, "Baixar", (s, e) => { if ((s as FrameworkElement)?.DataContext is FeedEntry en) ExportFeedAudioAsync(en); });
            panelFactory.AppendChild(actionPanel);
            // The content panel goes inside whichever border this method ended up with, the card
            // or the bubble.
            borderFactory.AppendChild(panelFactory);

            var template = new DataTemplate();
            template.VisualTree = borderFactory;

            if (isDm)
            {
                // The trigger is evaluated per item through its binding, which keeps bubble sides
                // right under recycling. A container reused for an outgoing entry moves right;
                // reused for an incoming one, the setters lift and the left-side base values
                // return.
                var outgoingTrigger = new DataTrigger
                {
                    Binding = new System.Windows.Data.Binding("IsOutgoing"),
                    Value = true
                };
                // Nomeia o Border raiz ("bubble") para poder referenciá-lo no Setter
                // via TargetName.
                outgoingTrigger.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right, "bubble"));
                // DynamicResourceExtension ties the own-bubble color to the BrushDmOwn key, which
                // ApplyThemeAndTypography replaces on every theme change.
                outgoingTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BrushDmOwn"), "bubble"));
                // Mirror of the incoming shape, with the top-right corner at 2 instead of 12, so
                // the sharp corner sits on the sender's side.
                outgoingTrigger.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(12, 2, 12, 12), "bubble"));
                outgoingTrigger.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(20, 3, 0, 3), "bubble"));
                template.Triggers.Add(outgoingTrigger);
            }
            lb.ItemTemplate = template;

            // Estilo dos containers do ListBox: o leitor de tela lê o
            // AccessibleSummary de cada item.
            Style itemStyle = new Style(typeof(ListBoxItem));
            // This explicit container style gives each row its accessible name from
            // AccessibleSummary. For these lists it takes the place of the implicit ListBoxItem
            // style built in ApplyFocusAndControlStyles.
            itemStyle.Setters.Add(new Setter(AutomationProperties.NameProperty, new System.Windows.Data.Binding("AccessibleSummary")));
            itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            lb.ItemContainerStyle = itemStyle;

            // PreviewKeyDown tunnels, so the list sees Enter before the elements inside its rows
            // do.
            lb.PreviewKeyDown += (s, e) =>
            {
                // Enter plays only when the selected entry has audio; otherwise the key is left
                // unhandled and goes on as usual.
                if (e.Key == Key.Enter && lb.SelectedItem is FeedEntry selectedEntry && selectedEntry.IsAudio)
                {
                    PlayFeedAudioAsync(selectedEntry);
                    // Marking the event handled keeps the same Enter from reaching the row or its
                    // buttons.
                    e.Handled = true;
                }
            };

            return lb;
        }

        // Cria um botão estilizado dentro do DataTemplate (renderizado dentro do ListBoxItem).
        private void AddFeedActionButton(FrameworkElementFactory panel, string label, RoutedEventHandler handler)
        {
            // The factory produces one Button per generated row, each carrying these values and
            // the Click handler.
            var btn = new FrameworkElementFactory(typeof(Button));
            btn.SetValue(ContentControl.ContentProperty, label);
            // Path "." binds the whole FeedEntry, and the converter gets this label as its
            // parameter, so identical buttons in different rows can have different accessible
            // names.
            btn.SetBinding(AutomationProperties.NameProperty, new System.Windows.Data.Binding(".")
            {
                Converter = _audioLabelConv,
                ConverterParameter = label
            });
            // A 36-pixel minimum height keeps the button a usable target even at the smallest font
            // scale.
            btn.SetValue(FrameworkElement.MinHeightProperty, 36.0);
            btn.SetValue(Control.PaddingProperty, new Thickness(10, 4, 10, 4));
            btn.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 6, 0));
            btn.SetResourceReference(Control.BackgroundProperty, "BrushSurface");
            btn.SetResourceReference(Control.ForegroundProperty, "BrushTextMain");
            btn.SetResourceReference(Control.BorderBrushProperty, "BrushBorderStrong");
            // AddHandler on the factory attaches the handler to every button it creates, with that
            // button as sender, which is how the handlers above reach their entry.
            btn.AddHandler(Button.ClickEvent, handler);
            panel.AppendChild(btn);
        }

        /// <summary>
        /// async void because it is called from a Click handler, where nothing awaits the result; a
        /// sender whose DataContext is not a FeedEntry is ignored.
        /// </summary>
        private async void SetEntrySpeed(object sender, double speed)
        {
            if ((sender as FrameworkElement)?.DataContext is FeedEntry entry)
            {
                await SetAudioSpeedAsync(entry, speed);
            }
        }

        // ─── Tema / tipografia / estilos ──────────────────────────────────
        private void ApplyThemeAndTypography()
        {
            // The feed templates and button factories look up these keys dynamically, so replacing
            // the keys restyles items already created. Elements styled by direct assignment are
            // refreshed by the tree walk at the end.
            ThemePalette p = ThemePalette.ForName(_prefs.Theme);
            Resources["BrushPage"] = p.PageBg;
            Resources["BrushSurface"] = p.SurfaceBg;
            Resources["BrushSurfaceAlt"] = p.SurfaceAltBg;
            Resources["BrushElevated"] = p.ElevatedBg;
            Resources["BrushTextMain"] = p.TextMain;
            Resources["BrushTextMuted"] = p.TextMuted;
            Resources["BrushBorder"] = p.Border;
            Resources["BrushBorderStrong"] = p.BorderStrong;
            Resources["BrushAccent"] = p.Accent;
            Resources["BrushAccentText"] = p.AccentText;

            // Cor de fundo das bolhas próprias no chat DM: verde-escuro no tema
            // escuro, verde-claro no high contrast claro e a superfície alternativa
            // nos demais temas. O histórico DM recebe um fundo próprio.
            Resources["BrushDmOwn"] = _prefs.Theme == "dark"
                ? new SolidColorBrush(Color.FromRgb(24, 68, 52))
                : (_prefs.Theme == "hc-light" ? new SolidColorBrush(Color.FromRgb(211, 242, 218)) : p.SurfaceAltBg);
            // Only "dark" and "hc-light" get fixed colors for these two keys, and every other
            // theme name reuses palette brushes. BrushDmHistory must be set before
            // ApplyStyleRecursive below reads it for the list tagged dmHistory.
            Resources["BrushDmHistory"] = _prefs.Theme == "dark"
                ? new SolidColorBrush(Color.FromRgb(17, 30, 29))
                : (_prefs.Theme == "hc-light" ? new SolidColorBrush(Color.FromRgb(245, 241, 232)) : p.PageBg);
            Background = p.PageBg;
            Foreground = p.TextMain;

            // FontScale is a percentage of a 14-pixel base: 150 gives 14 × 1.5 = 21, and the clamp
            // in SetFontScale keeps the result between 14 and 28.
            double baseSize = 14.0 * (_prefs.FontScale / 100.0);
            FontSize = baseSize;
            if (_txtFontDisplay != null) _txtFontDisplay.Text = $"Tamanho da Fonte: {_prefs.FontScale}%";
            // The slider is written only when its whole-number value differs from the preference;
            // one already at that value is left as it is.
            if (_sldFont != null && (int)_sldFont.Value != _prefs.FontScale) _sldFont.Value = _prefs.FontScale;

            // Implicit styles are rebuilt first, then the tree walk sets local values, then the
            // mode buttons are updated.
            ApplyFocusAndControlStyles(p);
            ApplyStyleRecursive(_rootGrid, p, baseSize);
            UpdateModeButtons();
        }

        private void ApplyFocusAndControlStyles(ThemePalette p)
        {
            // The focus ring is 5 pixels thick with UltraFocus and 4 otherwise.
            double thick = _prefs.UltraFocus ? 5 : 4;
            ControlTemplate ct = new ControlTemplate();
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BorderBrushProperty, p.FocusColor);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(thick));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            // The negative margin pushes the ring 2 pixels out past the element's edges.
            border.SetValue(FrameworkElement.MarginProperty, new Thickness(-2));
            border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            ct.VisualTree = border;
            Style wcagFocus = new Style();
            wcagFocus.Setters.Add(new Setter(Control.TemplateProperty, ct));
            // Each call builds new Style objects from the current palette; storing them under the
            // same keys replaces the old ones.
            Resources["WcagFocusStyle"] = wcagFocus;

            // Keyed by type, these act as implicit styles for each TreeViewItem, ListBoxItem,
            // ComboBoxItem and Button in the window that has no explicit style of its own.
            Style tvItemStyle = new Style(typeof(TreeViewItem));
            tvItemStyle.Setters.Add(new Setter(Control.ForegroundProperty, p.TextMain));
            tvItemStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            tvItemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 5, 6, 5)));
            tvItemStyle.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, wcagFocus));
            // The trigger's setters override the plain setters while the item is selected and drop
            // away when it is not.
            Trigger tvSelTrig = new Trigger { Property = TreeViewItem.IsSelectedProperty, Value = true };
            tvSelTrig.Setters.Add(new Setter(Control.BackgroundProperty, p.Accent));
            tvSelTrig.Setters.Add(new Setter(Control.ForegroundProperty, p.AccentText));
            tvItemStyle.Triggers.Add(tvSelTrig);
            Resources[typeof(TreeViewItem)] = tvItemStyle;

            Style lbItemStyle = new Style(typeof(ListBoxItem));
            lbItemStyle.Setters.Add(new Setter(Control.ForegroundProperty, p.TextMain));
            lbItemStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            lbItemStyle.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, wcagFocus));
            Trigger lbSelTrig = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            lbSelTrig.Setters.Add(new Setter(Control.BackgroundProperty, p.ElevatedBg));
            lbSelTrig.Setters.Add(new Setter(Control.ForegroundProperty, p.TextMain));
            lbItemStyle.Triggers.Add(lbSelTrig);
            Resources[typeof(ListBoxItem)] = lbItemStyle;

            Style cbItemStyle = new Style(typeof(ComboBoxItem));
            cbItemStyle.Setters.Add(new Setter(Control.BackgroundProperty, p.SurfaceAltBg));
            cbItemStyle.Setters.Add(new Setter(Control.ForegroundProperty, p.TextMain));
            cbItemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)));
            // ComboBoxItem uses IsHighlighted, which follows the mouse or keyboard highlight in
            // the open dropdown rather than the committed selection.
            Trigger cbSelTrig = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
            cbSelTrig.Setters.Add(new Setter(Control.BackgroundProperty, p.Accent));
            cbSelTrig.Setters.Add(new Setter(Control.ForegroundProperty, p.AccentText));
            cbItemStyle.Triggers.Add(cbSelTrig);
            Resources[typeof(ComboBoxItem)] = cbItemStyle;

            Style btnStyle = new Style(typeof(Button));
            btnStyle.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, wcagFocus));
            // Buttons get only the focus ring from this style; their colors come from
            // ApplyStyleToNode.
            Resources[typeof(Button)] = btnStyle;
        }

        /// <summary>
        /// Hands each child to ApplyStyleToNode, which styles it and calls back here, so the two
        /// methods recurse together down the whole tree.
        /// </summary>
        private void ApplyStyleRecursive(DependencyObject parent, ThemePalette p, double baseSize)
        {
            if (parent == null) return;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            // A panel with no visual children is walked through its Children collection instead,
            // and the visual loop at the end is skipped.
            if (count == 0 && parent is Panel panel)
            {
                foreach (UIElement child in panel.Children) ApplyStyleToNode(child, p, baseSize);
                return;
            }
            // Content and a Border's Child are visited directly as well as through the visual
            // tree, so content not yet displayed is still styled. A node reached both ways is
            // styled twice with the same values.
            if (parent is ContentControl cc && cc.Content is DependencyObject cd)
                ApplyStyleToNode(cd, p, baseSize);
            if (parent is Border bd && bd.Child != null)
                ApplyStyleToNode(bd.Child, p, baseSize);
            if (parent is TabControl tc)
            {
                tc.Background = p.PageBg;
                // Tab headers get fixed colors and padding here, and each tab's content is walked
                // directly, since only the selected tab's content is in the visual tree.
                for (int i = 0; i < tc.Items.Count; i++)
                {
                    if (tc.Items[i] is TabItem ti)
                    {
                        ti.Background = p.SurfaceAltBg;
                        ti.Foreground = p.TextMain;
                        ti.BorderBrush = p.Border;
                        ti.Padding = new Thickness(12, 8, 12, 8);
                        if (ti.Content is DependencyObject cd2) ApplyStyleToNode(cd2, p, baseSize);
                    }
                }
            }
            for (int i = 0; i < count; i++)
                ApplyStyleToNode(VisualTreeHelper.GetChild(parent, i), p, baseSize);
        }

        /// <summary>
        /// Marks an element as a UI Automation heading, found by reflection: level 2 becomes the
        /// name "Level2", parsed against the type of the second parameter of
        /// AutomationProperties.SetHeadingLevel. Where that method is absent nothing happens, and
        /// any failure, such as a level with no matching name, is swallowed.
        /// </summary>
        private static void SetUiaHeading(DependencyObject el, int level)
        {
            if (el == null) return;
            try
            {
                Type accessType = typeof(AutomationProperties);
                var methodInfo = accessType.GetMethod("SetHeadingLevel");
                if (methodInfo != null)
                {
                    Type paramType = methodInfo.GetParameters()[1].ParameterType;
                    object enumVal = Enum.Parse(paramType, "Level" + level);
                    methodInfo.Invoke(null, new object[] { el, enumVal });
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets theme colors and sizes on one node by its type and Tag, then recurses into its
        /// children. Node types not listed are left unstyled but still walked.
        /// </summary>
        private void ApplyStyleToNode(DependencyObject node, ThemePalette p, double baseSize)
        {
            var fe = node as FrameworkElement;
            // A null Tag gives an empty string, as does a node that is not a FrameworkElement, and
            // an empty string matches none of the tag cases below.
            string tag = fe != null ? Convert.ToString(fe.Tag) : "";

            if (node is Border border)
            {
                // Only borders tagged card, surfaceAlt or elevated are painted; other borders keep
                // their colors.
                if (tag == "card") { border.Background = p.SurfaceBg; border.BorderBrush = p.BorderStrong; }
                else if (tag == "surfaceAlt") { border.Background = p.SurfaceAltBg; border.BorderBrush = p.Border; }
                else if (tag == "elevated") { border.Background = p.ElevatedBg; border.BorderBrush = p.Success; }
            }
            else if (node is TextBlock tb)
            {
                tb.Foreground = (tag == "muted") ? p.TextMuted : p.TextMain;
                // With a base of 21 (scale 150), h1 is 21 × 1.35 = 28.35 and h2 is 21 × 1.15 =
                // 24.15. Every other TextBlock is reset to the base, so a scale change reaches
                // them all.
                if (tag == "h1") { tb.FontSize = baseSize * 1.35; SetUiaHeading(tb, 1); }
                else if (tag == "h2") { tb.FontSize = baseSize * 1.15; SetUiaHeading(tb, 2); }
                else { tb.FontSize = baseSize; }
                // With TextSpacing on, line height is 1.75 times the font size (21 gives 36.75);
                // NaN returns to automatic line height when the option is off.
                if (_prefs.TextSpacing) tb.LineHeight = tb.FontSize * 1.75;
                else tb.LineHeight = double.NaN;
            }
            else if (node is ButtonBase btn && !(node is RadioButton) && !(node is CheckBox))
            {
                // RadioButton and CheckBox derive from ButtonBase but are excluded above, so they
                // get only a foreground below. The border is 3 pixels with UltraFocus, 2
                // otherwise.
                btn.BorderThickness = new Thickness(_prefs.UltraFocus ? 3 : 2);
                // The Tag picks the color role; an untagged button, or one with any other tag,
                // gets the neutral surface colors.
                if (tag == "primary")
                {
                    btn.Background = p.Accent; btn.Foreground = p.AccentText; btn.BorderBrush = p.Accent;
                }
                else if (tag == "success")
                {
                    btn.Background = p.Success; btn.Foreground = p.SuccessText; btn.BorderBrush = p.Success;
                }
                else if (tag == "danger")
                {
                    btn.Background = p.Danger; btn.Foreground = p.DangerText; btn.BorderBrush = p.Danger;
                }
                else
                {
                    btn.Background = p.SurfaceAltBg; btn.Foreground = p.TextMain; btn.BorderBrush = p.BorderStrong;
                }
            }
            else if (node is RadioButton rb)
            {
                rb.Foreground = p.TextMain;
            }
            else if (node is CheckBox cb)
            {
                cb.Foreground = p.TextMain;
            }
            else if (node is TextBox tbox)
            {
                // The caret uses the same brush as the text.
                tbox.Background = p.PageBg; tbox.Foreground = p.TextMain; tbox.CaretBrush = p.TextMain; tbox.BorderBrush = p.BorderStrong;
                tbox.BorderThickness = new Thickness(_prefs.UltraFocus ? 3 : 2);
            }
            else if (node is PasswordBox pbox)
            {
                pbox.Background = p.PageBg; pbox.Foreground = p.TextMain; pbox.BorderBrush = p.BorderStrong;
                pbox.BorderThickness = new Thickness(_prefs.UltraFocus ? 3 : 2);
            }
            else if (node is ListBox lb)
            {
                // O histórico DM usa o fundo próprio BrushDmHistory; as demais
                // listas usam o fundo da página.
                lb.Background = (tag == "dmHistory")
                    ? (Brush)Resources["BrushDmHistory"]
                    : p.PageBg;
                lb.Foreground = p.TextMain; lb.BorderBrush = p.BorderStrong;
            }
            else if (node is TreeView tv)
            {
                tv.Background = p.PageBg; tv.Foreground = p.TextMain; tv.BorderBrush = p.BorderStrong;
            }
            else if (node is ComboBox combo)
            {
                combo.Background = p.SurfaceAltBg; combo.Foreground = p.TextMain; combo.BorderBrush = p.BorderStrong;
            }

            // Recursion follows styling for every node, matched or not, so children of containers
            // not listed above are still reached.
            ApplyStyleRecursive(node, p, baseSize);
        }

        /// <summary>
        /// Clamps to 100–200 before saving: 250 is stored as 200, 80 as 100, and the announcement
        /// reports the clamped value.
        /// </summary>
        private void SetFontScale(int scale)
        {
            if (scale < 100) scale = 100;
            if (scale > 200) scale = 200;
            _prefs.FontScale = scale;
            // The preference is saved before restyling, so the stored scale and the one on screen
            // agree.
            _prefs.Save();
            ApplyThemeAndTypography();
            Announce($"Tamanho da fonte ajustado para {scale} por cento.", false);
        }

        // Instala os filtros de foco da janela principal.
        private void InstallFocusMask()
        {
            // Detecta tecla/clique do usuário ANTES do WPF aplicar a mudança de foco,
            // marcando timestamp para diferenciar "usuário apertou setinha" de
            // "alguém mandou reset".
            if (!_userInputHandlersRegistered)
            {
                // The flag is set first, so these class handlers are registered once; the focus
                // handlers further down are added on every call.
                _userInputHandlersRegistered = true;
                // A class handler on Window sees these preview events for every element inside any
                // Window. The final true makes it run even for events already marked handled, so
                // no key, click or text input goes unrecorded.
                EventManager.RegisterClassHandler(
                    typeof(Window),
                    UIElement.PreviewKeyDownEvent,
                    new KeyEventHandler((s, e) => { _lastUserInputUtc = DateTime.UtcNow; }),
                    true);
                EventManager.RegisterClassHandler(
                    typeof(Window),
                    UIElement.PreviewMouseDownEvent,
                    new MouseButtonEventHandler((s, e) => { _lastUserInputUtc = DateTime.UtcNow; }),
                    true);
                EventManager.RegisterClassHandler(
                    typeof(Window),
                    UIElement.PreviewTextInputEvent,
                    new TextCompositionEventHandler((s, e) => { _lastUserInputUtc = DateTime.UtcNow; }),
                    true);
            }

            // Filtra mudanças de foco que não vieram do usuário.
            AddHandler(
                Keyboard.PreviewGotKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler(OnFocusMaskPreviewGotFocus),
                true);

            // The focus handlers are also attached with handledEventsToo, so they run even when
            // another handler has already marked the event.
            AddHandler(
                Keyboard.GotKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler(OnFocusMaskGotFocus),
                true);

            AddHandler(
                Keyboard.LostKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler(OnFocusMaskLostFocus),
                true);
        }

        // True quando QUALQUER input do usuário foi recebido no último
        // USER_FOCUS_WINDOW_MS ms — permite mudança de foco logo após uma
        // tecla/clique.
        private bool UserActedRecently()
        {
            // _lastUserInputUtc starts at DateTime.MinValue, so before the first input the
            // difference is huge and this returns false.
            return (DateTime.UtcNow - _lastUserInputUtc).TotalMilliseconds < USER_FOCUS_WINDOW_MS;
        }

        // Marca um bloco onde um PreviewGotFocus deve ser aceito sem filtro —
        // usado por mudanças de foco programáticas e intencionais.
        private void RunAllowedFocusChange(Action change)
        {
            // A depth counter rather than a flag lets calls nest: only the outermost exit brings
            // it back to zero, and finally restores it even when the change throws.
            _allowFocusDepth++;
            try { change(); }
            finally { _allowFocusDepth--; }
        }

        /// <summary>
        /// A target is usable only if it is visible, enabled and focusable, is attached to a
        /// presentation source, and lies inside _mainView as IsInside decides.
        /// </summary>
        private bool IsUsableFocusTarget(UIElement el)
        {
            if (el == null) return false;
            if (!el.IsVisible) return false;
            if (!el.IsEnabled) return false;
            if (!el.Focusable) return false;
            if (PresentationSource.FromVisual(el) == null) return false;
            return IsInside(el, _mainView);
        }

        /// <summary>
        /// Marking this preview event handled stops keyboard focus from moving, so focus stays on
        /// the old element.
        /// </summary>
        private void OnFocusMaskPreviewGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Every early return lets the move through. That happens inside RunAllowedFocusChange,
            // with the main view null or hidden, after recent input, with no previous element or
            // no real move, or while the window is inactive.
            if (_allowFocusDepth > 0) return;
            if (_mainView == null || _mainView.Visibility != Visibility.Visible) return;

            // Usuário apertou/clicou recentemente → a mudança de foco é aceita
            // sem reverter.
            if (UserActedRecently()) return;

            UIElement old = e.OldFocus as UIElement;
            if (old == null || old == e.NewFocus) return;

            if (!IsActive) return;

            // Example: after USER_FOCUS_WINDOW_MS without input, code calls Focus on another
            // control. The move is canceled while the old control is still usable, and goes
            // through if the old control was hidden or disabled.
            if (IsUsableFocusTarget(old))
                e.Handled = true;
        }

        /// <summary>
        /// When the user last pressed a key, clicked or typed in any window. Static, like the class
        /// handlers in <see cref="InstallFocusMask"/> that set it, which are registered once for
        /// every window of the process.
        /// </summary>
        private static DateTime _lastUserInputUtc = DateTime.MinValue;

        /// <summary>Names the feed's action buttons with the action and the entry they act on.</summary>
        private readonly ContextualAudioLabelConverter _audioLabelConv = new ContextualAudioLabelConverter();

        /// <summary>
        /// Stores the speed on the entry for its next playback, applies it at once when the entry
        /// is the one playing, and announces it.
        /// </summary>
        private async System.Threading.Tasks.Task SetAudioSpeedAsync(FeedEntry entry, double speed)
        {
            // The speed stays on the entry, so its next playback starts at that rate.
            entry.Speed = speed;
            if (_currentPlayingKey == entry.Key)
                await _audio.SetPlaybackSpeedAsync(speed);
            // string.Format uses the current culture, so 1.5 is written with that culture's
            // decimal separator, for example "1,5x" under Portuguese.
            Announce(string.Format("Velocidade ajustada para {0}x.", speed), false);
        }
    }
}
