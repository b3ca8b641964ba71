/*
 * Resumes a PDF publication by starting the packager command line with newline-delimited JSON
 * progress, then reading its output and error streams at the same time and reporting a final state
 * from the exit code. Progress phase names map onto five tracked steps, and each step's border and
 * label show waiting, in progress, done, skipped or needing attention. ResetPhaseTracker clears
 * every step before a run, and later UpdatePhaseTracker calls recolor all five steps from the
 * current phase. Small helpers fill name templates, read combo box selections and reject blank
 * fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using MisaVex.Packager.Shared;

namespace MisaVex.Packager.Desktop;
public sealed partial class MainWindow : Window {
 /// <summary>
 /// Returns at once if a run is active. A blank profile or server makes Required throw, and the
 /// message goes to the log; the finally block always clears the process and the running state.
 /// </summary>
 async Task ResumePdfPublicationAsync(PackagerJob job) {
  if (_isRunning) return;
  try { SetRunning(true); _currentPdf = true; ResetPhaseTracker(); var item = new BatchItem { SourcePath = job.Source, Title = Path.GetFileNameWithoutExtension(job.Source), ContentId = "pdf-publication-retry", OutputFolder = job.Output }; _diagnosticPath = PackagerDiagnosticLog.NewPath(); _desktopDiagnostic = new PackagerDiagnosticLog(_diagnosticPath, Program.ReleaseVersion);
   using var process = CreateCliProcess(CliPath(), ["pdf-publish","--profile",Required(ProfileName.Text,"Profile name"),"--server",Required(ServerUrl.Text,"Server"),"--input",job.Output,"--progress-format","ndjson","--listen-for-cancel","--diagnostic-log",_diagnosticPath + ".cli.log"]);
   // Awaiting both stream readers and the exit together means all output is consumed before
   // FlushProgress runs and ExitCode is read.
   _currentProcess = process; process.Start(); var userCancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously); var reads = new[]{ReadLinesAsync(process.StandardOutput,item,false,userCancelled),ReadLinesAsync(process.StandardError,item,true,userCancelled),process.WaitForExitAsync()}; await Task.WhenAll(reads); FlushProgress();
   // Exit code 130 is reported as a cancellation, and any other nonzero code is reported as
   // needing attention.
   BatchState.Text = process.ExitCode==0?"PDF publication verified":process.ExitCode==130?"Cancelled":"PDF publication needs attention"; AppendLog(BatchState.Text);
  } catch(Exception ex){ AppendLog(ex.Message); } finally { _currentProcess=null; SetRunning(false); }
 }
 /// <summary>
 /// Placeholders match without regard to case; for example "{File_Name}-{number}" with "talk" and 3
 /// gives "talk-3", and a null template gives an empty string.
 /// </summary>
 static string ApplyTemplate(string template,string fileName,int number)=>(template??string.Empty).Replace("{file_name}",fileName,StringComparison.OrdinalIgnoreCase).Replace("{number}",number.ToString(CultureInfo.InvariantCulture),StringComparison.OrdinalIgnoreCase).Trim();
 static string NormalizeContentId(string value)=>ContentIdentifier.FromName(value);
 static string SelectedValue(ComboBox combo)=>combo.SelectedItem is PackagerOption option?option.Value:combo.SelectedItem?.ToString()??string.Empty;
 /// <summary>
 /// Returns the fallback when the selected value does not parse as an invariant-culture integer.
 /// </summary>
 static int SelectedInt(ComboBox combo,int fallback)=>int.TryParse(SelectedValue(combo),NumberStyles.Integer,CultureInfo.InvariantCulture,out var value)?value:fallback;
 static string Required(string value,string name)=>string.IsNullOrWhiteSpace(value)?throw new InvalidOperationException("Enter "+name+"."):value.Trim();
 /// <summary>
 /// Unlisted phase names are shown as they are, and a null phase shows "Running".
 /// </summary>
 static string FriendlyPhase(string phase)=>phase switch { "validating"=>"Analyzing","analyzing"=>"Analyzing","authorizing"=>"Authorizing","encoding"=>"Encoding","packaging"=>"Encrypting","encrypting"=>"Encrypting","verifying"=>"Verifying","recording"=>"Verifying","uploading"=>"Uploading","completed"=>"Completed","failed"=>"Failed",_=>phase ?? "Running" };
 void ResetPhaseTracker() { _currentUploadSeen=false; foreach(var (border,label) in PhaseControls()) { border.Background=Brush.Parse("#EEF2F8"); border.BorderBrush=Brush.Parse("#D5DEEC"); label.Text="Waiting"; label.Foreground=Brush.Parse("#5E6E89"); } }
 /// <summary>
 /// Skipped takes precedence over the failed and done states. For example, "encrypting" gives an
 /// active index of 2: Analyze is done, Encode is done or skipped for a PDF, Encrypt is in
 /// progress, and the rest are waiting. "completed" sets the index to 5, so every step is done,
 /// except Upload, which is skipped if no upload was seen.
 /// </summary>
 void UpdatePhaseTracker(string phase,bool failed) { var active=PhaseIndex(phase); if(phase=="completed") active=5; var controls=PhaseControls(); for(var i=0;i<controls.Length;i++) { var(border,label)=controls[i]; var done=active>i; var current=active==i; if((_currentPdf && i==1)||(phase=="completed" && i==4 && !_currentUploadSeen)) SetPhase(border,label,"Skipped","#F5F7FB","#C9D3E3","#5E6E89"); else if(failed && current) SetPhase(border,label,"Needs attention","#FFF0F0","#D84A4A","#A22424"); else if(done) SetPhase(border,label,"Done","#E8F6EE","#47A36D","#16663A"); else if(current) SetPhase(border,label,"In progress","#E8F0FF","#4777D1","#174078"); else SetPhase(border,label,"Waiting","#EEF2F8","#D5DEEC","#5E6E89"); } }
 static void SetPhase(Border border,TextBlock state,string text,string background,string outline,string foreground) { border.Background=Brush.Parse(background); border.BorderBrush=Brush.Parse(outline); state.Text=text; state.Foreground=Brush.Parse(foreground); }
 (Border,TextBlock)[] PhaseControls()=>[(PhaseAnalyze,PhaseAnalyzeState),(PhaseEncode,PhaseEncodeState),(PhaseEncrypt,PhaseEncryptState),(PhaseVerify,PhaseVerifyState),(PhaseUpload,PhaseUploadState)];
 /// <summary>
 /// Indexes must match the order of PhaseControls, and unknown phases fall back to the first step.
 /// </summary>
 static int PhaseIndex(string phase)=>phase switch { "starting" or "validating" or "analyzing" or "authorizing"=>0,"encoding"=>1,"encrypting" or "packaging"=>2,"verifying" or "recording"=>3,"uploading"=>4,"completed"=>5,_=>0 };
 /// <summary>
 /// Produces a single-quoted PowerShell literal with embedded quotes doubled, so O'Neil becomes
 /// 'O''Neil'.
 /// </summary>
 static string PowerShellQuote(string value)=>"'"+value.Replace("'","''",StringComparison.Ordinal)+"'";

    static readonly TimeSpan CliStartupTimeout = TimeSpan.FromSeconds(15);
    void ApplyLanguageToLoadedControls()
    {
        foreach (var queued in _items) queued.RefreshLanguage();
        // Clearing the cached translations lets the log view rebuild its lines in the new
        // language.
        _translatedLogLines.Clear();
        RefreshLogView(replaceRetained: false, preserveScroll: false);
    }
}
