/*
 * Builds a small modal dialog in code that offers an update and returns whether the user accepted
 * it. Ask is the only way in, because the constructor is private. The constructor lays out a
 * title, a message with the offered and current versions, and a Later/Update button pair. Ask
 * picks the owner and centering, runs ShowDialog and turns the nullable result into a bool.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MyVpnWindows
{
    /// <summary>
    /// Окно предложения обновления: заголовок, текст
    /// [версия X доступна, у вас Y], кнопки «Позже»/«Обновить». Модальный
    /// вопрос/ответ. Язык — из LocalizationManager (ключи update_*).
    /// </summary>
    public sealed class UpdatePromptWindow : Window
    {
        private UpdatePromptWindow(UpdateOffer offer)
        {
            Title = LocalizationManager.T("app_title");
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            // Uses the current UI language, unlike AboutWindow, which receives its language as a
            // parameter.
            FlowDirection = LocalizationManager.GetFlowDirection(LocalizationManager.CurrentLanguage);

            // Falls back to the numeric code when the name is empty or whitespace. For example,
            // VersionName "" and VersionCode 42 give "42".
            string shownVersion = string.IsNullOrWhiteSpace(offer.VersionName)
                ? offer.VersionCode.ToString()
                : offer.VersionName;

            StackPanel root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock
            {
                Text = LocalizationManager.T("update_title"),
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
            root.Children.Add(new TextBlock
            {
                Text = string.Format(LocalizationManager.T("update_message"), shownVersion, AppVersion.VersionName),
                FontSize = 12.5,
                Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            });

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Button laterButton = new Button
            {
                Content = LocalizationManager.T("update_later"),
                Padding = new Thickness(16, 6, 16, 6),
                Margin = new Thickness(0, 0, 8, 0),
                IsCancel = true
            };
            Button nowButton = new Button
            {
                Content = LocalizationManager.T("update_now"),
                Padding = new Thickness(16, 6, 16, 6),
                IsDefault = true
            };
            // Setting DialogResult on a window shown by ShowDialog closes it and becomes
            // ShowDialog's return value.
            laterButton.Click += (s, e) => { DialogResult = false; };
            nowButton.Click += (s, e) => { DialogResult = true; };
            buttons.Children.Add(laterButton);
            buttons.Children.Add(nowButton);
            root.Children.Add(buttons);

            Content = root;
        }

        /// <summary>true = нажата «Обновить», false = «Позже»/закрыта кнопкой Esc.</summary>
        public static bool Ask(Window owner, UpdateOffer offer)
        {
            UpdatePromptWindow window = new UpdatePromptWindow(offer);
            // WPF throws if Owner is set to a window that was never shown, so an owner that is not
            // visible is skipped. Without an owner, CenterOwner has nothing to center on, so the
            // dialog is centered on the screen instead.
            if (owner != null && owner.IsVisible)
                window.Owner = owner;
            else
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Closing through the title bar leaves DialogResult null. The == true comparison
            // treats that case, like Later and Esc, as false.
            return window.ShowDialog() == true;
        }
    }
}
