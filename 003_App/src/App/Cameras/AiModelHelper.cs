/*
 * Picks the AI models to use from user settings and turns model names typed as text into each
 * model's labels path, falling back to the text itself when it names no model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaltaRio.App;
using Localization;

namespace App.Cameras;

static class AiModelHelper
{
    public static AiModel[] Default
    {
        get
        {
            var models = UserSettings.Current.AiModels;
            // An empty or missing list falls back to the single model setting; duplicate entries
            // are dropped.
            return models is { Length: > 0 } ? models.Distinct().ToArray() : new[] { UserSettings.Current.AiModel };
        }
    }

    public static readonly AiModel[] AllModels = Enum.GetValues<AiModel>();

    public static string JoinModelNames(IEnumerable<AiModel> models)
        => string.Join(StringTable.StringAt389(), models.Select(ObjectDetector.GetLabelsPath));

    public static string ParseModel(string value)
    {
        return TryParseModel(value, out var model) ? ObjectDetector.GetLabelsPath(model) : value;
    }

    public static bool TryParseModel(string value, out AiModel model)
    {
        // Registers the settings' enum names before every parse, so the parser sees them even if
        // settings were never loaded.
        UserSettings.RegisterEnumNames();
        return global::Devices.EnumParser.TryParseEnum<AiModel>(value, out model);
    }
}
