// SolsaVan UI: limite de risco (perda máxima diária) por conta seguidora.

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
    /// <summary>
    /// Builds a per-follower window that edits the daily-loss limit stored on the given
    /// FollowerRow. A checkbox switches the limit on, a dollar field sets the maximum loss, and a
    /// caption shows the account's current day result when it can be read. Unchecking the box
    /// disables and greys the fields. Save writes straight into the row's RiskEnabled and
    /// MaxDailyLoss, but only after checking that an active limit has a positive amount. Amounts go
    /// through TryParseAmount, which accepts both comma and dot decimal styles.
    /// </summary>
    internal class RiskDialog : NTWindow
    {
        public RiskDialog(FollowerRow row)
        {
            Caption = "Limite de risco - " + row.Account;
            Width = 440;
            SizeToContent = System.Windows.SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            Theme.Apply(this);

            var panel = new StackPanel { Margin = new Thickness(16, 6, 16, 16) };
            panel.SetResourceReference(TextElement.ForegroundProperty, Theme.Text);

            var enabled = Ui.CheckBox("Ativar limite de risco nesta conta", row.RiskEnabled);
            enabled.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(enabled);
            panel.Children.Add(Ui.Caption(
                "Opcional. Desativado, nenhum limite é aplicado a esta conta."));

            var fields = new StackPanel();

            // A stored limit of zero or less is shown as an empty box rather than "0".
            var loss = Ui.TextBox(row.MaxDailyLoss > 0 ? row.MaxDailyLoss.ToString("0.##") : "", false);
            loss.Width = 120;
            loss.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

            fields.Children.Add(Ui.Label("Perda máxima no dia ($)", 16));
            fields.Children.Add(loss);
            fields.Children.Add(Ui.Caption(
                "Resultado do dia da conta inteira (realizado + em aberto)" + TodayText(row.Account) + "."));

            var warning = Ui.Caption(
                "Ao atingir a perda máxima, as ordens da conta são canceladas, todos os instrumentos são " +
                "zerados e ela é desligada em todas as abas. Enquanto estiver desligada pela trava, " +
                "qualquer ordem ou posição que aparecer nela também é cancelada ou zerada. Para voltar a " +
                "replicar, ligue a conta de novo (se o resultado do dia ainda estiver abaixo do limite, " +
                "ela é desligada outra vez).");
            warning.Margin = new Thickness(0, 14, 0, 0);
            warning.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, Theme.Warning);
            fields.Children.Add(warning);

            panel.Children.Add(fields);

            void ApplyEnabled()
            {
                // IsChecked is a nullable bool, and comparing it to true treats an indeterminate
                // state as off.
                bool on = enabled.IsChecked == true;
                fields.IsEnabled = on;
                fields.Opacity = fields.IsEnabled ? 1.0 : 0.45;
            }
            enabled.Checked += (sender, e) => ApplyEnabled();
            enabled.Unchecked += (sender, e) => ApplyEnabled();
            // This direct call applies the initial checkbox state, since Checked and Unchecked
            // fire only on later changes.
            ApplyEnabled();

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
            cancel.IsCancel = true;

            save.Click += (sender, e) =>
            {
                bool turnOn = enabled.IsChecked == true;
                // Blank, zero, negative or unparsable text all count as having no amount.
                bool hasLoss = TryParseAmount(loss.Text, out double lossValue) && lossValue > 0;

                // A missing amount blocks Save only when the limit is being turned on; turning it
                // off always succeeds.
                if (turnOn && !hasLoss)
                {
                    MessageBox.Show(
                        "Informe a perda máxima no dia (valor maior que zero), ou desative o limite de risco.",
                        "SolsaVan", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // With the limit off, a valid positive amount is still stored. A blank or invalid
                // amount leaves the previous MaxDailyLoss in place instead of clearing it.
                if (hasLoss) row.MaxDailyLoss = lossValue;
                row.RiskEnabled = turnOn;
                Close();
            };
            buttons.Children.Add(save);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);

            Content = panel;
        }

        // "; hoje: 1,234.56" com o P&L do dia da conta, ou "" se indisponível.
        private static string TodayText(string accountName)
        {
            // Any exception while finding the account or reading its P&L yields the empty string,
            // so the caption just omits today's result.
            try
            {
                Account account = FollowerExecutor.FindAccount(accountName);
                return account != null
                    ? "; hoje: " + ReplicationEngine.DailyPnL(account).ToString("#,0.00")
                    : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Treats the last comma or dot as the decimal point only when one or two digits follow it;
        /// otherwise every comma and dot is a thousands separator and is removed. So "1.234,56"
        /// gives 1234.56, "$1,234.5" gives 1234.5, "1,234" gives 1234 and "12." gives 12.
        /// </summary>
        private static bool TryParseAmount(string text, out double value)
        {
            text = (text ?? "").Trim().Replace("$", "").Replace(" ", "");
            int lastSep = text.LastIndexOfAny(new[] { ',', '.' });
            int decimals = lastSep < 0 ? 0 : text.Length - lastSep - 1;
            string normalized = lastSep >= 0 && decimals >= 1 && decimals <= 2
                ? text.Substring(0, lastSep).Replace(",", "").Replace(".", "") + "." + text.Substring(lastSep + 1)
                : text.Replace(",", "").Replace(".", "");
            // AllowDecimalPoint alone rejects a minus sign, so negative amounts fail; empty text
            // also fails, leaving value at 0.
            return double.TryParse(normalized,
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }
    }
}
