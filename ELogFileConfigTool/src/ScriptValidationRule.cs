/*
 * Validates a bound script value in WPF: when the linked toggle button is absent, or is both
 * checked and enabled, the text must be non-blank and start with "http", ignoring case.
 */
using ELogFileConfigTool.Properties;
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ELogFileConfigTool
{
    public class ScriptValidationRule : ValidationRule
    {
        private ToggleButton m_enabler;
        public ScriptValidationRule(ref RadioButton enabler)
        {

            m_enabler = enabler;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                if (m_enabler == null || (m_enabler.IsChecked == true && m_enabler.IsEnabled))
                {
                    var script = value as string;

                    if (String.IsNullOrWhiteSpace(script) || !script.StartsWith("http", true, null))
                    {
                        return new ValidationResult(false, Resources.ScriptMustStartWithHTTP);
                    }
                }
            }
            catch (Exception ex)
            {
                return new ValidationResult(false, ex.Message);
            }

            return new ValidationResult(true, null);
        }
    }
}
