using System.ComponentModel;
using System.Net;
using StoreMonitor.Core;

namespace StoreMonitor.Ui;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// The admin port probe: scans an IP range over a port range and edits the priority probe ports.
    /// Closing without saving puts the priority ports back as they were when the dialog opened.
    /// </summary>
    private Task ShowPortProbeDialogAsync()
    {
        using var dialog = new Form
        {
            Text = "포트 검사",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = _portProbeOnlyMode,
            ClientSize = new Size(900, 600),
            BackColor = CurrentUiThemePalette.WindowBackground,
            ForeColor = CurrentUiThemePalette.InfoValueColor
        };
        var dialogState = new PortProbeDialogState
        {
            owner = this,
            dialog = dialog,
            commonPortsSnapshot = [],
            commonPortUsageSnapshot = new Dictionary<int, int>(),
            priorityProbePorts = new BindingList<int>(_priorityProbePorts.ToList()),
            resultsGrid = new DataGridView
            {
                Location = new Point(14, 80),
                Size = new Size(500, 420),
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            },
            directPortNumeric = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 80, Location = new Point(530, 410), Size = new Size(90, 24) },
            priorityListBox = new ListBox { Location = new Point(530, 80), Size = new Size(230, 320), FormattingEnabled = true },
            priorityPortRoleLabel = new Label { AutoSize = true, Location = new Point(530, 446) },
            priorityPortRoleTextBox = new TextBox { Location = new Point(530, 470), Size = new Size(230, 24) },
            statusLabel = new Label { AutoSize = false, Location = new Point(14, 50), Size = new Size(870, 24), ForeColor = CurrentUiThemePalette.DescriptionColor },
            policySaveStatusLabel = new Label { AutoSize = false, Location = new Point(14, 566), Size = new Size(560, 24), ForeColor = CurrentUiThemePalette.DescriptionColor },
            savePolicyButton = new Button { Text = "포트 정책 저장", Location = new Point(670, 560), Size = new Size(120, 30) },
            moveUpPortButton = new Button { Text = "▲ 위로", Location = new Point(770, 80), Size = new Size(116, 30) },
            moveDownPortButton = new Button { Text = "▼ 아래로", Location = new Point(770, 116), Size = new Size(116, 30) },
            removePortButton = new Button { Text = "삭제", Location = new Point(770, 152), Size = new Size(116, 30) },
            resultSelectionAddButton = new Button { Text = "선택 포트 추가", Location = new Point(14, 530), Size = new Size(120, 28) },
            commonCandidateAddButton = new Button { Text = "공통 포트 추가", Location = new Point(140, 530), Size = new Size(120, 28) }
        };
        var context = new PortProbeScanContext
        {
            dialogState = dialogState,
            scanner = new PortRangeScanner(),
            savedPriorityProbePorts = _priorityProbePorts.ToList(),
            savedPriorityProbePortDescriptions = _priorityProbePortDescriptions.ToDictionary(entry => entry.Key, entry => entry.Value),
            startIpTextBox = new TextBox { Text = "127.0.0.1", Location = new Point(70, 14), Size = new Size(110, 24) },
            endIpTextBox = new TextBox { Text = "127.0.0.1", Location = new Point(250, 14), Size = new Size(110, 24) },
            startPortNumeric = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 1, Location = new Point(410, 14), Size = new Size(70, 24) },
            endPortNumeric = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 1024, Location = new Point(500, 14), Size = new Size(70, 24) },
            timeoutNumeric = new NumericUpDown { Minimum = 100, Maximum = 10000, Value = _timeoutNumeric.Value, Location = new Point(660, 14), Size = new Size(70, 24) },
            scanButton = new Button { Text = "검사 시작", Location = new Point(770, 11), Size = new Size(116, 30) },
            commonPortsLabel = new Label { AutoSize = false, Location = new Point(14, 504), Size = new Size(500, 22), Text = "공통 포트: -" }
        };

        var grid = dialogState.resultsGrid;
        grid.Columns.Add("ip", "IP 주소");
        grid.Columns.Add("port", "포트");
        grid.Columns.Add("role", "용도");
        dialogState.priorityListBox.Format += dialogState.PriorityListBox_Format;
        dialogState.priorityListBox.SelectedIndexChanged += dialogState.PriorityListBox_SelectedIndexChanged;
        dialogState.priorityListBox.DoubleClick += dialogState.PriorityListBox_DoubleClick;
        grid.SelectionChanged += dialogState.ResultsGrid_SelectionChanged;
        dialogState.moveUpPortButton.Click += dialogState.MoveUpPortButton_Click;
        dialogState.moveDownPortButton.Click += dialogState.MoveDownPortButton_Click;
        dialogState.removePortButton.Click += dialogState.RemovePortButton_Click;
        dialogState.resultSelectionAddButton.Click += dialogState.ResultSelectionAddButton_Click;
        dialogState.commonCandidateAddButton.Click += dialogState.CommonCandidateAddButton_Click;
        dialogState.savePolicyButton.Click += context.SavePolicyButton_Click;
        context.scanButton.Click += context.ScanButton_Click;
        dialog.FormClosing += context.Dialog_FormClosing;

        var addDirectPortButton = new Button { Text = "직접 추가", Location = new Point(630, 407), Size = new Size(130, 28) };
        addDirectPortButton.Click += dialogState.AddDirectPortButton_Click;
        var setRoleButton = new Button { Text = "용도 저장", Location = new Point(770, 468), Size = new Size(116, 28) };
        setRoleButton.Click += dialogState.SetPriorityPortRoleButton_Click;
        var resetButton = new Button { Text = "저장값 복원", Location = new Point(770, 188), Size = new Size(116, 30) };
        resetButton.Click += context.ResetPriorityPortsButton_Click;
        var closeButton = new Button { Text = "닫기", Location = new Point(796, 560), Size = new Size(90, 30) };
        closeButton.Click += dialogState.CloseButton_Click;

        dialog.Controls.AddRange(
        [
            new Label { Text = "시작 IP", AutoSize = true, Location = new Point(14, 17) },
            context.startIpTextBox,
            new Label { Text = "마지막 IP", AutoSize = true, Location = new Point(190, 17) },
            context.endIpTextBox,
            new Label { Text = "포트", AutoSize = true, Location = new Point(370, 17) },
            context.startPortNumeric,
            new Label { Text = "~", AutoSize = true, Location = new Point(484, 17) },
            context.endPortNumeric,
            new Label { Text = "대기(ms)", AutoSize = true, Location = new Point(590, 17) },
            context.timeoutNumeric,
            context.scanButton,
            dialogState.statusLabel,
            grid,
            context.commonPortsLabel,
            dialogState.resultSelectionAddButton,
            dialogState.commonCandidateAddButton,
            new Label { Text = "우선 포트 (위에서부터 먼저 확인)", AutoSize = true, Location = new Point(530, 58) },
            dialogState.priorityListBox,
            dialogState.moveUpPortButton,
            dialogState.moveDownPortButton,
            dialogState.removePortButton,
            resetButton,
            dialogState.directPortNumeric,
            addDirectPortButton,
            dialogState.priorityPortRoleLabel,
            dialogState.priorityPortRoleTextBox,
            setRoleButton,
            dialogState.policySaveStatusLabel,
            dialogState.savePolicyButton,
            closeButton
        ]);

        dialogState.priorityListBox.DataSource = dialogState.priorityProbePorts;
        dialogState.statusLabel.Text = "IP 범위와 포트 범위를 정하고 검사를 시작하세요.";
        dialogState.UpdatePortPolicyButtons();
        dialogState.UpdatePortDescriptionEditor();
        dialog.ShowDialog(this);

        // Closing with unsaved changes was confirmed in Dialog_FormClosing: those changes are dropped.
        if (dialogState.priorityPortsDirty)
        {
            _priorityProbePorts = context.savedPriorityProbePorts.ToList();
            _priorityProbePortDescriptions = context.savedPriorityProbePortDescriptions;
        }

        return Task.CompletedTask;
    }

    private sealed partial class PortProbeScanContext
    {
        internal async void ScanButton_Click(object? sender, EventArgs e)
        {
            if (isProbeScanning)
            {
                probeCancellationSource?.Cancel();
                return;
            }

            if (!IPAddress.TryParse(startIpTextBox.Text.Trim(), out var startAddress) || !IPAddress.TryParse(endIpTextBox.Text.Trim(), out var endAddress))
            {
                dialogState.statusLabel.Text = "IP 주소 형식을 확인하세요.";
                return;
            }

            var cancellation = probeCancellationSource = new CancellationTokenSource();
            isProbeScanning = true;
            scanButton.Text = "검사 중지";
            dialogState.resultsGrid.Rows.Clear();
            var hostCount = 0;
            var progress = new Progress<PortRangeHostResult>(host =>
            {
                if (dialogState.dialog.IsDisposed)
                {
                    return;
                }

                hostCount++;
                foreach (var port in host.OpenPorts)
                {
                    dialogState.resultsGrid.Rows.Add(host.Address.ToString(), port, ProbePortCatalog.GetRole(port, dialogState.owner._priorityProbePortDescriptions));
                }
                // The last host's report can arrive after the scan has ended; the completion text stays.
                if (isProbeScanning)
                {
                    dialogState.statusLabel.Text = $"검사 중: {host.Address} 완료 ({hostCount}개 호스트)";
                }
            });
            try
            {
                var results = await scanner.ScanAsync(
                    startAddress,
                    endAddress,
                    decimal.ToInt32(startPortNumeric.Value),
                    decimal.ToInt32(endPortNumeric.Value),
                    decimal.ToInt32(timeoutNumeric.Value),
                    decimal.ToInt32(dialogState.owner._parallelNumeric.Value),
                    progress,
                    cancellation.Token);
                UpdateCommonPorts(results);
                dialogState.statusLabel.Text = $"검사 완료: 열린 포트가 있는 호스트 {results.Count}개, 열린 포트 {results.Sum(host => host.OpenPorts.Count)}개";
                dialogState.owner.AppendLog($"포트 검사 {startAddress} - {endAddress}: 열린 포트 {results.Sum(host => host.OpenPorts.Count)}개");
            }
            catch (OperationCanceledException)
            {
                dialogState.statusLabel.Text = "검사를 중지했습니다.";
            }
            catch (ArgumentException exception)
            {
                dialogState.statusLabel.Text = exception.Message;
            }
            finally
            {
                isProbeScanning = false;
                scanButton.Text = "검사 시작";
                if (ReferenceEquals(probeCancellationSource, cancellation))
                {
                    probeCancellationSource = null;
                }
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Ports open on at least half of the hosts that answered become the common candidates.
        /// </summary>
        internal void UpdateCommonPorts(IReadOnlyList<PortRangeHostResult> results)
        {
            dialogState.commonPortUsageSnapshot = results.SelectMany(host => host.OpenPorts).GroupBy(port => port).ToDictionary(group => group.Key, group => group.Count());
            dialogState.commonPortsSnapshot = dialogState.commonPortUsageSnapshot
                .Where(entry => entry.Value * 2 >= results.Count)
                .OrderByDescending(entry => entry.Value)
                .ThenBy(entry => entry.Key)
                .Select(entry => entry.Key)
                .ToArray();
            commonPortsLabel.Text = dialogState.commonPortsSnapshot.Length == 0
                ? "공통 포트: -"
                : "공통 포트: " + string.Join(", ", dialogState.commonPortsSnapshot.Select(port => $"{port}({dialogState.commonPortUsageSnapshot[port]})"));
            dialogState.UpdatePortPolicyButtons();
        }

        /// <summary>
        /// Saves the priority ports into the local settings (not in port-probe-only mode, which has
        /// loaded none), then as the server's probe-port policy; a refusal is shown and logged.
        /// </summary>
        internal async void SavePolicyButton_Click(object? sender, EventArgs e)
        {
            var owner = dialogState.owner;
            dialogState.savePolicyButton.Enabled = false;
            try
            {
                if (!owner._portProbeOnlyMode)
                {
                    await owner.PersistCurrentSettingsSilentlyAsync("우선 포트");
                }
                savedPriorityProbePorts = dialogState.priorityProbePorts.ToList();
                savedPriorityProbePortDescriptions = owner._priorityProbePortDescriptions.ToDictionary(entry => entry.Key, entry => entry.Value);
                dialogState.priorityPortsDirty = false;
                await owner.SaveProbePortPolicyAsync(savedPriorityProbePorts, "포트 검사");
                dialogState.policySaveStatusLabel.Text = $"포트 정책을 저장했습니다. ({DateTime.Now:HH:mm:ss})";
            }
            catch (Exception exception)
            {
                dialogState.policySaveStatusLabel.Text = "서버 정책 저장 실패: " + exception.Message;
                owner.AppendLog("포트 정책 저장 실패: " + exception.Message);
            }
            finally
            {
                dialogState.savePolicyButton.Enabled = true;
            }
        }
    }
}
