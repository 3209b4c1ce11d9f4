/*
 * Shows the localized About window and routes each of its buttons and links to a helper. The
 * constructor localizes every label through LocalizationManager and fills the third-party list,
 * and it keeps the language it was given. The link handlers later use that language to pick the
 * page language.
 */
using System.Windows;

namespace MyVpnWindows
{
    /// <summary>
    /// Раздел «О программе»: ссылки Условий/Конфиденциальности/
    /// Impressum, сторонние компоненты, открытие папки licenses. Язык — переданный
    /// окну UI-язык.
    /// </summary>
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Used only to build the legal page URLs. The label texts come from LocalizationManager.T,
        /// which takes no language argument.
        /// </summary>
        private readonly string _lang;

        public AboutWindow(string lang)
        {
            InitializeComponent();
            _lang = lang;
            // Layout direction follows the passed language, so a right-to-left language mirrors
            // the whole window.
            FlowDirection = LocalizationManager.GetFlowDirection(lang);
            Title = LocalizationManager.T("about_title");

            AppNameText.Text = LocalizationManager.T("app_title");
            // The about_version pattern gets the version name as {0} and the numeric version code
            // as {1}.
            VersionText.Text = string.Format(LocalizationManager.T("about_version"),
                AppVersion.VersionName, AppVersion.VersionCode);
            LegalHeaderText.Text = LocalizationManager.T("about_legal_header");
            TermsLinkRun.Text = LocalizationManager.T("about_terms");
            PrivacyLinkRun.Text = LocalizationManager.T("about_privacy");
            ImpressumLinkRun.Text = LocalizationManager.T("about_impressum");
            ThirdPartyHeaderText.Text = LocalizationManager.T("about_third_party");
            // Shows a list of strings already translated when the window opens. It does not change
            // if the UI language switches while the window is open.
            ThirdPartyList.ItemsSource = ThirdPartyComponents.Lines();
            LicensesHintText.Text = LocalizationManager.T("about_licenses_hint");
            LicensesButton.Content = LocalizationManager.T("about_licenses_btn");
            CloseButton.Content = LocalizationManager.T("btn_close");
        }

        private void LicensesButton_Click(object sender, RoutedEventArgs e)
        {
            LicensesFolder.Open();
        }

        private void TermsLink_Click(object sender, RoutedEventArgs e)
        {
            // Each legal link passes the stored language. LegalLinks then reduces it to a language
            // the site supports.
            LegalLinks.Open(LegalLinks.TermsUrl(_lang));
        }

        private void PrivacyLink_Click(object sender, RoutedEventArgs e)
        {
            LegalLinks.Open(LegalLinks.PrivacyUrl(_lang));
        }

        private void ImpressumLink_Click(object sender, RoutedEventArgs e)
        {
            LegalLinks.Open(LegalLinks.ImpressumUrl(_lang));
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
