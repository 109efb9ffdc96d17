/*
 * Receives a settings panel's notices that a scan has started and that it has completed with its
 * field rows.
 */
namespace App.Charting
{
    using System.Collections.Generic;

    internal interface IScanResultSink
    {
        void OnScanCompleted(SettingsPanel panel, IReadOnlyList<SettingsPanel.FieldRow> rows);

        void OnScanStarted(SettingsPanel panel);
    }
}
