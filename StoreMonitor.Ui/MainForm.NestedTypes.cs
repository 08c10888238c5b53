using System.ComponentModel;
using System.Globalization;
using System.Drawing;
using StoreMonitor.Core;

namespace StoreMonitor.Ui;

public sealed partial class MainForm : Form
{
    private sealed partial class UiThemePalette
    {
        public string Key { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public Color ScanResultHighlightColor { get; init; }
        public Color ScanResultHighlightForeground { get; init; }
        public Color ScanResultHighlightBorderColor { get; init; }
    }

    private sealed record ProbePortPolicyDto(
        string Status,
        string VersionToken,
        int RefreshIntervalSeconds,
        DateTimeOffset UpdatedAt,
        IReadOnlyList<int> Ports
    );

    private sealed record AdminSaveProbePortPolicyRequestDto(
        IReadOnlyList<int> Ports,
        int RefreshIntervalSeconds,
        string Notes
    );

    private sealed class TelegramReportDialogState
    {
        public ComboBox weeklyFrequency = default!;
        public CheckBox weeklyCheck = default!;
        public MaskedTextBox weeklyTime = default!;
        public ComboBox monthlyFrequency = default!;
        public CheckBox monthlyCheck = default!;
        public MaskedTextBox monthlyTime = default!;
        public MainForm owner = default!;
        public Form dialog = default!;
        public Button recentSend = default!;
        public Button weeklySend = default!;
        public Button monthlySend = default!;

        internal void UpdateScheduleControls()
        {
            weeklyFrequency.Enabled = weeklyCheck.Checked;
            weeklyTime.Enabled = weeklyCheck.Checked && weeklyFrequency.SelectedIndex == 1;
            monthlyFrequency.Enabled = monthlyCheck.Checked;
            monthlyTime.Enabled = monthlyCheck.Checked && monthlyFrequency.SelectedIndex == 1;
        }

        internal void WeeklyCheck_CheckedChanged(object? sender, EventArgs e)
        {
            UpdateScheduleControls();
        }

        internal void WeeklyFrequency_SelectedIndexChanged(object? sender, EventArgs e)
        {
            UpdateScheduleControls();
        }

        internal void MonthlyCheck_CheckedChanged(object? sender, EventArgs e)
        {
            UpdateScheduleControls();
        }

        internal void MonthlyFrequency_SelectedIndexChanged(object? sender, EventArgs e)
        {
            UpdateScheduleControls();
        }

        internal async Task SendTelegramReportNowAsync(Button button, string reportKind)
        {
            button.Enabled = false;
            try
            {
                var summary = await owner.SendTelegramReportNowAsync(reportKind);
                _ = MessageBox.Show(dialog, summary, "텔레그램 수동 전송", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                _ = MessageBox.Show(dialog, $"전송하지 못했습니다.\r\n\r\n{exception.Message}", "텔레그램 수동 전송", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                button.Enabled = true;
            }
        }

        internal async void RecentSendButton_Click(object? sender, EventArgs e)
        {
            await SendTelegramReportNowAsync(recentSend, "recent");
        }

        internal async void WeeklySendButton_Click(object? sender, EventArgs e)
        {
            await SendTelegramReportNowAsync(weeklySend, "weekly");
        }

        internal async void MonthlySendButton_Click(object? sender, EventArgs e)
        {
            await SendTelegramReportNowAsync(monthlySend, "monthly");
        }
    }

    private sealed class PortProbeDialogState
    {
        public MainForm owner = default!;
        public DataGridView resultsGrid = default!;
        public NumericUpDown directPortNumeric = default!;
        public ListBox priorityListBox = default!;
        public TextBox priorityPortRoleTextBox = default!;
        public int[] commonPortsSnapshot = default!;
        public BindingList<int> priorityProbePorts = default!;
        public Form dialog = default!;
        public bool priorityPortsDirty;
        public Button savePolicyButton = default!;
        public Label policySaveStatusLabel = default!;
        public Label statusLabel = default!;
        public Dictionary<int, int> commonPortUsageSnapshot = default!;
        public Button moveUpPortButton = default!;
        public Button moveDownPortButton = default!;
        public Button removePortButton = default!;
        public Button resultSelectionAddButton = default!;
        public Button commonCandidateAddButton = default!;
        public Label priorityPortRoleLabel = default!;

        internal void PriorityListBox_Format(object? sender, ListControlConvertEventArgs formatEventArgs)
        {
            if (formatEventArgs.ListItem is int port)
            {
                formatEventArgs.Value = ProbePortCatalog.GetDisplayText(port, owner._priorityProbePortDescriptions);
            }
        }

        internal void ResultsGrid_SelectionChanged(object? sender, EventArgs e)
        {
            if (resultsGrid.SelectedRows.Count > 0 &&
                int.TryParse(resultsGrid.SelectedRows[0].Cells["port"].Value?.ToString() ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out var selectedPort))
            {
                directPortNumeric.Value = selectedPort;
            }

            UpdatePortPolicyButtons();
        }

        internal void PriorityListBox_SelectedIndexChanged(object? sender, EventArgs e)
        {
            UpdatePortPolicyButtons();
            if (priorityListBox.SelectedItem is int selectedPriorityPort)
            {
                directPortNumeric.Value = selectedPriorityPort;
            }
            UpdatePortDescriptionEditor();
        }

        internal void PriorityListBox_DoubleClick(object? sender, EventArgs e)
        {
            UpdatePortDescriptionEditor();
        }

        internal void SetPriorityPortRoleButton_Click(object? sender, EventArgs e)
        {
            var port = decimal.ToInt32(directPortNumeric.Value);
            var normalizedRole = priorityPortRoleTextBox.Text.Trim();
            var defaultRole = ProbePortCatalog.GetDefaultRole(port);
            if (string.IsNullOrWhiteSpace(normalizedRole) || string.Equals(normalizedRole, defaultRole, StringComparison.Ordinal))
            {
                owner._priorityProbePortDescriptions.Remove(port);
            }
            else
            {
                owner._priorityProbePortDescriptions[port] = normalizedRole;
            }

            priorityListBox.Refresh();
            UpdatePortDescriptionEditor();
            ApplyPriorityPortChange($"포트 설명 저장: {port}");
        }

        internal void AddDirectPortButton_Click(object? sender, EventArgs e)
        {
            AddPriorityPorts([decimal.ToInt32(directPortNumeric.Value)], "직접 추가");
        }

        internal void ResultSelectionAddButton_Click(object? sender, EventArgs e)
        {
            var selectedPorts = resultsGrid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Cells["port"].Value?.ToString())
                .Where(value => int.TryParse(value, out _))
                .Select(value => int.Parse(value!, CultureInfo.InvariantCulture))
                .Distinct()
                .ToArray();
            AddPriorityPorts(selectedPorts, string.Empty);
        }

        internal void CommonCandidateAddButton_Click(object? sender, EventArgs e)
        {
            AddPriorityPorts(commonPortsSnapshot, string.Empty);
        }

        internal void MoveUpPortButton_Click(object? sender, EventArgs e)
        {
            MovePriorityPort(-1);
        }

        internal void MoveDownPortButton_Click(object? sender, EventArgs e)
        {
            MovePriorityPort(1);
        }

        internal void RemovePortButton_Click(object? sender, EventArgs e)
        {
            var selectedIndex = priorityListBox.SelectedIndex;
            if (selectedIndex < 0)
            {
                return;
            }

            var port = priorityProbePorts[selectedIndex];
            priorityProbePorts.RemoveAt(selectedIndex);
            if (priorityProbePorts.Count > 0)
            {
                priorityListBox.SelectedIndex = Math.Min(selectedIndex, priorityProbePorts.Count - 1);
            }
            ApplyPriorityPortChange($"우선 포트 삭제: {port}");
        }

        internal void CloseButton_Click(object? sender, EventArgs e)
        {
            dialog.Close();
        }

        internal void AddPriorityPorts(IEnumerable<int> ports, string sourceLabel)
        {
            var added = new List<int>();
            foreach (var port in ports)
            {
                if (port is < 1 or > 65535 || priorityProbePorts.Contains(port))
                {
                    continue;
                }

                priorityProbePorts.Add(port);
                added.Add(port);
            }

            if (added.Count == 0)
            {
                statusLabel.Text = $"{sourceLabel}: 새로 추가된 포트가 없습니다.";
                UpdatePortPolicyButtons();
                return;
            }

            priorityListBox.SelectedIndex = priorityProbePorts.Count - 1;
            ApplyPriorityPortChange($"{sourceLabel}: {string.Join(", ", added)} 추가");
        }

        internal void ApplyPriorityPortChange(string message)
        {
            owner._priorityProbePorts = [.. priorityProbePorts];
            priorityPortsDirty = true;
            statusLabel.Text = message;
            UpdatePortPolicyButtons();
        }

        internal void MovePriorityPort(int direction)
        {
            var currentIndex = priorityListBox.SelectedIndex;
            if (currentIndex < 0)
            {
                return;
            }

            var nextIndex = currentIndex + direction;
            if (nextIndex < 0 || nextIndex >= priorityProbePorts.Count)
            {
                return;
            }

            var port = priorityProbePorts[currentIndex];
            priorityProbePorts.RemoveAt(currentIndex);
            priorityProbePorts.Insert(nextIndex, port);
            priorityListBox.SelectedIndex = nextIndex;
            ApplyPriorityPortChange($"우선순위 변경: {port}");
        }

        internal void UpdatePortPolicyButtons()
        {
            var selectedIndex = priorityListBox.SelectedIndex;
            moveUpPortButton.Enabled = selectedIndex > 0;
            moveDownPortButton.Enabled = selectedIndex >= 0 && selectedIndex < priorityProbePorts.Count - 1;
            removePortButton.Enabled = selectedIndex >= 0;
            resultSelectionAddButton.Enabled = resultsGrid.SelectedRows.Count > 0;
            commonCandidateAddButton.Enabled = commonPortsSnapshot.Length > 0;
        }

        internal void UpdatePortDescriptionEditor()
        {
            var selectedPort = decimal.ToInt32(directPortNumeric.Value);
            var role = ProbePortCatalog.GetRole(selectedPort, owner._priorityProbePortDescriptions);
            priorityPortRoleLabel.Text = $"포트 용도: {role}";
            priorityPortRoleTextBox.Text = role;
        }
    }

    private sealed partial class PortProbeScanContext
    {
        public List<int> savedPriorityProbePorts = default!;
        public Dictionary<int, string> savedPriorityProbePortDescriptions = default!;
        public CancellationTokenSource? probeCancellationSource;
        public bool isProbeScanning;
        public Button scanButton = default!;
        public TextBox startIpTextBox = default!;
        public TextBox endIpTextBox = default!;
        public NumericUpDown startPortNumeric = default!;
        public NumericUpDown endPortNumeric = default!;
        public NumericUpDown timeoutNumeric = default!;
        public Label commonPortsLabel = default!;
        public PortRangeScanner scanner = default!;
        public PortProbeDialogState dialogState = default!;

        internal void ResetPriorityPortsButton_Click(object? sender, EventArgs e)
        {
            dialogState.priorityProbePorts.Clear();
            foreach (var port in savedPriorityProbePorts)
            {
                dialogState.priorityProbePorts.Add(port);
            }

            dialogState.owner._priorityProbePortDescriptions = savedPriorityProbePortDescriptions.ToDictionary(entry => entry.Key, entry => entry.Value);
            dialogState.priorityListBox.Refresh();
            if (dialogState.priorityProbePorts.Count > 0)
            {
                dialogState.priorityListBox.SelectedIndex = 0;
            }
            dialogState.UpdatePortDescriptionEditor();
            dialogState.ApplyPriorityPortChange("저장된 우선 포트 기준으로 복원했습니다.");
        }

        internal void Dialog_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (dialogState.priorityPortsDirty && MessageBox.Show(dialogState.dialog, "저장하지 않은 포트 정책 변경이 있습니다. 저장하지 않고 닫으시겠습니까?", "포트 정책 저장 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            probeCancellationSource?.Cancel();
            probeCancellationSource?.Dispose();
            probeCancellationSource = null;
        }
    }
}
