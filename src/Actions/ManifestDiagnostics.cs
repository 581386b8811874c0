/*
 * Records human-readable reasons for manifest decisions. Callers fill a Settings list with boolean
 * settings and feature names. Eval folds them with Or or And, asking the FeatureValidator about
 * each feature, and when the result is true it appends the action description and the entries that
 * contributed to a shared log. AddCustomEntry writes to the same log, and ToString returns
 * everything accumulated so far.
 */
using System.Collections.Generic;
using System.Text;
using PlayerBuildProgramLibrary;

namespace AndroidPlayerBuildProgram.Actions
{
    internal class ManifestDiagnostics
    {
        public enum Operator
        {
            Or,
            And
        }

        /// <summary>
        /// When IsFeature is true, Value is ignored and Description is the feature name looked up
        /// through the validator.
        /// </summary>
        public class Setting
        {
            public bool Value;
            public string Description;
            public bool IsFeature;
        }

        public class Settings : List<Setting>
        {
            public void Add(bool value, string description)
            {
                Add(new Setting
                {
                    Value = value,
                    Description = description,
                    IsFeature = false
                });
            }

            /// <summary>
            /// Value is set to false only as a placeholder, since Eval asks the validator instead.
            /// </summary>
            public void Add(string featureName)
            {
                Add(new Setting
                {
                    Value = false,
                    Description = featureName,
                    IsFeature = true
                });
            }
        }

        readonly StringBuilder m_Information;
        readonly FeatureValidator m_FeatureValidator;

        public ManifestDiagnostics(FeatureValidator validator)
        {
            m_Information = new StringBuilder();
            m_FeatureValidator = validator;
        }

        public void AddCustomEntry(string message)
        {
            m_Information.AppendLine(message);
        }

        public bool Eval(Settings settings, string actionDescription, Operator @operator = Operator.Or)
        {
            // An empty list returns false even for And, where the fold alone would give true.
            if (settings.Count == 0)
                return false;

            // There needs to be at least one positive setting included to trigger the action
            bool value = @operator != Operator.Or;

            var sb = new StringBuilder();
            foreach (var setting in settings)
            {
                if (setting.IsFeature)
                {
                    bool result = m_FeatureValidator.IsUsed(setting.Description, out var pathsInfo);
                    value = @operator == Operator.Or ? value | result : value & result;

                    // Only true entries are listed as reasons, with the paths where the feature
                    // was found.
                    if (!result)
                        continue;

                    sb.AppendLine("\t" + setting.Description + " was present in:");
                    foreach (var path in pathsInfo)
                        sb.AppendLine("\t\t" + path);
                }
                else
                {
                    bool result = setting.Value;
                    value = @operator == Operator.Or ? value | result : value & result;

                    if (!result)
                        continue;

                    sb.AppendLine("\t" + setting.Description);
                }
            }

            // When the result is false the collected reasons are dropped.
            if (value)
            {
                m_Information.AppendLine(actionDescription + " because:");
                m_Information.Append(sb);
            }

            return value;
        }

        /// <summary>
        /// A single feature evaluated with the default Or, so it is true exactly when the validator
        /// reports the feature as used.
        /// </summary>
        public bool EvalFeatureUsage(string featureName, string actionDescription)
        {
            return Eval(new Settings
            {
                featureName
            }, actionDescription);
        }

        public bool EvalSettingsValue(bool value, string settingsName, string actionDescription)
        {
            return Eval(new Settings
            {
                {value, settingsName }
            }, actionDescription);
        }

        public override string ToString()
        {
            return m_Information.ToString();

        }
    }
}
