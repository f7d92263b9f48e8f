// SolsaVan UI: configurações + ID remoto + pasta de logs.

using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
    /// <summary>
    /// Builds a fixed-width settings window that edits the shared ReplicadorHost.Settings for the
    /// position audit interval and the limit-to-market conversion delay. It also opens the log
    /// folder and shows or regenerates this machine's remote ID. Field values are read once when
    /// the window is built. Nothing is written back until Save has validated both numbers, and then
    /// ReplicadorHost.SaveAndApply runs. The log and ID buttons act at once, without Save.
    /// </summary>
    internal class SettingsDialog : NTWindow
    {
        public SettingsDialog()
        {
            var s = ReplicadorHost.Settings;

            Caption = "Configurações";
            Width = 470;
            SizeToContent = System.Windows.SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            Theme.Apply(this);

            var panel = new StackPanel { Margin = new Thickness(16, 6, 16, 16) };
            panel.SetResourceReference(TextElement.ForegroundProperty, Theme.Text);

            var audit = Ui.TextBox(s.AuditSeconds.ToString(), false);
            audit.Width = 70;
            audit.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

            // "0.#" shows at most one decimal using the current culture, so 2.34 appears as 2.3 or
            // 2,3; the Save parser accepts either separator.
            var convert = Ui.TextBox(s.ConvertAfterSeconds.ToString("0.#"), false);
            convert.Width = 70;
            convert.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

            panel.Children.Add(Ui.Label("Auditoria de posições (segundos, 0 desliga)", 12));
            panel.Children.Add(audit);
            panel.Children.Add(Ui.Caption(
                "Só compara e destaca em laranja as contas diferentes da líder; nunca envia ordens. Para igualar, use Sincronizar posições."));
            panel.Children.Add(Ui.Label("Lim.→Mercado: converter após (segundos)", 12));
            panel.Children.Add(convert);
            panel.Children.Add(Ui.Caption(
                "Nas contas com Lim.→Mercado marcado: tempo que a cópia pode ficar sem executar depois que a ordem do líder executou."));

            panel.Children.Add(Ui.Label("Log", 16));
            var logRow = new DockPanel();
            var openLogs = Ui.Button("Abrir pasta de logs", (sender, e) =>
            {
                try
                {
                    // CreateDirectory does nothing when the folder exists, so Explorer is always
                    // given an existing path; the quotes keep a path with spaces as one argument.
                    Directory.CreateDirectory(Log.Folder);
                    Process.Start("explorer.exe", "\"" + Log.Folder + "\"");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Não foi possível abrir a pasta: " + ex.Message, "SolsaVan");
                }
            });
            // The button is docked right and added first, so the caption, as the DockPanel's last
            // child, fills the width to its left.
            DockPanel.SetDock(openLogs, System.Windows.Controls.Dock.Right);
            logRow.Children.Add(openLogs);
            logRow.Children.Add(Ui.Caption(
                "Um arquivo por dia com todas as ordens da líder, cópias e execuções. " +
                "Mantidos " + Log.KeepDays + " dias."));
            panel.Children.Add(logRow);

            panel.Children.Add(Ui.Label("ID remoto desta máquina", 16));
            var idRow = new DockPanel();
            var regen = Ui.Button("Gerar novo ID");
            regen.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(regen, System.Windows.Controls.Dock.Right);
            idRow.Children.Add(regen);
            var id = Ui.TextBox(ReplicadorHost.Engine.Identity.RemoteId, true);
            id.IsReadOnly = true;
            idRow.Children.Add(id);
            panel.Children.Add(idRow);

            regen.Click += (sender, e) =>
            {
                var r = MessageBox.Show(
                    "Gerar um novo ID? Os líderes que cadastraram o ID atual deixarão de enviar ordens para esta máquina até cadastrarem o novo.",
                    "SolsaVan", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (r != MessageBoxResult.Yes) return;
                // The window closes before RegenerateIdentity runs, so this dialog never shows the
                // new ID, and unsaved audit or conversion edits are dropped.
                Close();
                ReplicadorHost.RegenerateIdentity();
            };

            var buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            var save = Ui.Button("Salvar");
            save.Width = 100;
            save.IsDefault = true;
            save.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, Theme.Accent);
            save.Foreground = System.Windows.Media.Brushes.White;
            var cancel = Ui.Button("Cancelar");
            cancel.Width = 100;
            cancel.Margin = new Thickness(6, 0, 0, 0);
            // The cancel button has no Click handler, so it never writes settings; IsCancel binds
            // Esc to it, as IsDefault binds Enter to Save.
            cancel.IsCancel = true;

            save.Click += (sender, e) =>
            {
                // int.TryParse uses the current culture; non-numeric or negative text is rejected,
                // while 0 is accepted and, per the label, turns the audit off.
                if (!int.TryParse(audit.Text, out int seconds) || seconds < 0)
                {
                    MessageBox.Show("Auditoria deve ser um número de segundos (0 ou mais).", "SolsaVan");
                    return;
                }
                // Commas become dots and are parsed with the invariant culture, allowing only a
                // decimal point. So "1,5" and "1.5" both give 1.5, while signs and grouped text
                // such as "1.000,5" fail. The accepted range is 0.5 to 60, inclusive.
                if (!double.TryParse(convert.Text.Trim().Replace(',', '.'),
                        System.Globalization.NumberStyles.AllowDecimalPoint,
                        System.Globalization.CultureInfo.InvariantCulture, out double convertSeconds)
                    || convertSeconds < 0.5 || convertSeconds > 60)
                {
                    MessageBox.Show("Lim.→Mercado: o tempo deve ser entre 0,5 e 60 segundos.", "SolsaVan");
                    return;
                }
                // Both assignments happen only after both checks pass, so a rejected entry leaves
                // the settings untouched.
                s.ConvertAfterSeconds = convertSeconds;
                s.AuditSeconds = seconds;
                ReplicadorHost.SaveAndApply();
                Close();
            };
            buttons.Children.Add(save);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);

            Content = panel;
        }
    }
}
