/*
 * Loads the license agreement from an embedded RTF resource into the page's rich text box while
 * the page is built. The language comes from the current culture. Any failure in lookup or loading
 * is shown in a message box, and the text box is left as it was.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;

namespace Lorvevo.Windows.Pages
{
    public partial class EulaPage : Page
    {
        public EulaPage()
        {
            InitializeComponent();

            try
            {
                // Get the language code based on the user's current locale
                var twoLetterCode = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToUpper();
                var determinedLanguage = "EN";
                // Only ES, FR, IT and DE have their own files. A culture such as de-AT gives "DE",
                // while "ja" becomes "JA" and falls back to EN.
                if (twoLetterCode.Equals("ES") || twoLetterCode.Equals("FR") || twoLetterCode.Equals("IT") || twoLetterCode.Equals("DE"))
                {
                    determinedLanguage = twoLetterCode;
                }
                var assembly = Assembly.GetExecutingAssembly();
                string resourcePath = "LicenseAgreement_" + determinedLanguage + ".rtf";

                // Single throws if no resource name ends with the file name, or if more than one
                // does. The catch below then shows the exception text.
                resourcePath = assembly
                    .GetManifestResourceNames()
                    .Single(str => str.EndsWith(resourcePath));
                using (var stream = assembly.GetManifestResourceStream(resourcePath))
                {
                    // Selection.Load replaces the current selection with the RTF content. At this
                    // point that selection is the empty document.
                    this.rtfMain.Selection.Load(stream, DataFormats.Rtf);
                };

            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception: " + ex.ToString());
            }
        }
    }
}
