/*
 * Trial upsell dialog that shows an original and a current price plus a buy-button label taken
 * from UpsellDisplayOptions. It reports which of three buttons was pressed through Action.
 * Non-positive prices and a blank currency fall back to built-in defaults, and FormatPrice turns
 * an amount and currency code into display text. Every button sets DialogResult to true, so
 * callers tell the choices apart by Action alone.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace PrivoTra
{
    /// <summary>Runtime pricing / CTA for the trial upsell dialog.</summary>
    public sealed class UpsellDisplayOptions
    {
        /// <summary>
        /// These defaults are repeated as fallbacks in ApplyDisplayOptions for prices of zero or
        /// less.
        /// </summary>
        public decimal OriginalPrice { get; init; } = 59.95m;
        public decimal CurrentPrice { get; init; } = 35.99m;
        /// <summary>ISO 4217 code (e.g. USD, CNY).</summary>
        public string Currency { get; init; } = "USD";
        /// <summary>Overrides the buy button label; empty keeps the localized default.</summary>
        public string CtaText { get; init; } = string.Empty;
    }

    public partial class UpsellWindow : Window
    {
        /// <summary>
        /// Close is the default, so closing the window without a button also reads as Close.
        /// </summary>
        public UpsellAction Action { get; private set; } = UpsellAction.Close;

        public UpsellWindow(UpsellDisplayOptions? displayOptions = null)
        {
            InitializeComponent();
            WindowScreenAdapter.Attach(this, sizeToScreen: true, centerOnScreen: true);
            ApplyDisplayOptions(displayOptions ?? new UpsellDisplayOptions());
        }

        private void ApplyDisplayOptions(UpsellDisplayOptions options)
        {
            // Zero or negative prices are replaced, e.g. a CurrentPrice of 0 shows as 35.99.
            decimal cur = options.CurrentPrice > 0m ? options.CurrentPrice : 35.99m;
            decimal orig = options.OriginalPrice > 0m ? options.OriginalPrice : 59.95m;
            string cur_code = string.IsNullOrWhiteSpace(options.Currency) ? "USD" : options.Currency.Trim();
            // A whitespace-only CtaText counts as empty, and the localized label is used instead.
            string ctaLabel = !string.IsNullOrWhiteSpace(options.CtaText)
                ? options.CtaText.Trim()
                : (TryFindResource("UpsellBuyNow") as string ?? "Upgrade Now");

            OriginalPriceRun.Text = FormatPrice(orig, cur_code);
            CurrentPriceRun.Text = FormatPrice(cur, cur_code);
            BuyNowLabelRun.Text = ctaLabel;
            // The buy button repeats the current price in parentheses, e.g. "Upgrade Now
            // ($35.99)".
            BuyNowPriceRun.Text = " (" + FormatPrice(cur, cur_code) + ")";
        }

        /// <summary>
        /// Invariant culture always gives a "." decimal separator. Examples: (35.99, "usd") gives
        /// "$35.99", (1999.9, "JPY") gives "JPY 1999", (35.99, "CNY") gives "CNY 35.99", and a
        /// one-character code is prefixed without a space.
        /// </summary>
        private static string FormatPrice(decimal price, string currency)
        {
            string cur = string.IsNullOrWhiteSpace(currency) ? "USD" : currency.Trim();
            string formatted = price.ToString("0.00", CultureInfo.InvariantCulture);
            return cur.ToUpperInvariant() switch
            {
                "USD" => "$" + formatted,
                "EUR" => "EUR " + formatted,
                "GBP" => "GBP " + formatted,
                "JPY" => "JPY " + decimal.Truncate(price).ToString(CultureInfo.InvariantCulture),
                _ => cur.Length == 1 ? cur + formatted : cur + " " + formatted
            };
        }

        private void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            Action = UpsellAction.Buy;
            DialogResult = true;
            Close();
        }

        private void EnterKeyButton_Click(object sender, RoutedEventArgs e)
        {
            Action = UpsellAction.EnterKey;
            DialogResult = true;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Action = UpsellAction.Close;
            // Closing also returns true; the caller reads Action to learn that nothing was chosen.
            DialogResult = true;
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
