/*
 * Keeps the editor's PowerShell breakpoints in step with the runspace debugger and with the
 * workspace's saved breakpoint list. User breakpoints are held twice, in a guid-keyed map and in a
 * per-script map, and the workspace list is rewritten from the non-temp entries after toggles,
 * loads, saves, renames and runspace-side updates. Changes reach the runspace as the command
 * strings returned by BreakpointInfo.CommandSet and CommandRemove, and a volatile flag makes the
 * BreakpointUpdated handler ignore the echo of those commands while mirroring changes made
 * elsewhere into the maps and editor indicators. Editor load, save and rename events realign
 * offsets and one-based line numbers with the document text. A separate group of paired lists
 * queues internal breakpoints for run-to-cursor, initial step-into and break;
 * CheckAndSetPSBreakPoint pushes them to the runspace and ClearTempPSBreakPoint removes them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.ComponentModel;
using FenreRix.Engine.Shell;
using FenreRix.Engine;
using ActiproSoftware.SyntaxEditor;
using System.Linq;
using System.IO;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
  public class BreakpointManager
  {
    private DebuggerManager _debuggerManager;
   
    /// <summary>
    /// The constructor only loads workspace breakpoints into the maps; they are pushed into a
    /// runspace later, when the debugger raises a PropertyChanged for "Shell" while it is
    /// available.
    /// </summary>
    public BreakpointManager(DebuggerManager debuggerManager, Logger logger)
    {
      _debuggerManager = debuggerManager;
      this.Logger = logger;
      _debuggerManager.Runspace_BreakpointUpdated += new EventHandler<BreakpointUpdatedEventArgs>(DebuggerManager_Runspace_BreakpointUpdated);
      _debuggerManager.AvailabilityChanged += new EventHandler<TypedEventArgs<bool>>(DebuggerManager_AvailabilityChanged);
      _debuggerManager.PropertyChanged += new PropertyChangedEventHandler(DebuggerManager_PropertyChanged);
      InitBreakpoint();
    }

    #region properties
    public Logger Logger
    {
      get;
      private set;
    }

    private IShellPart Shell { get { return debuggerManager.Shell; } }
    private DebuggerManager debuggerManager { get { return _debuggerManager; } }

    /// <summary>
    /// Set only while this class runs its own breakpoint command, so that
    /// DebuggerManager_Runspace_BreakpointUpdated skips the notification caused by that command.
    /// </summary>
    private volatile bool m_internal_change_bp;

    private bool internal_change_bp
    {
      get { return m_internal_change_bp; }
      set { m_internal_change_bp = value; }
    }

    /// <summary>
    /// Temp breakpoints are the ones set in an editor with no Filename (see _setBreakpoint1); they
    /// stay out of the saved list until a rename clears the flag.
    /// </summary>
    private List<BreakpointInfo> getBreakpointsForWorkspace
    {
      get
      {
        return m_Breakpoints.Values.Where(el => el.temp == false).ToList();
      }
    }


    #endregion

    #region private fields
    private Dictionary<Guid, BreakpointInfo> m_Breakpoints = new Dictionary<Guid, BreakpointInfo>();
    /// <summary>
    /// Script path to that script's breakpoints, matched case-insensitively; getBreakpointsForFile
    /// adds an empty entry on a lookup miss, so reads can grow this map.
    /// </summary>
    private Dictionary<string, Dictionary<Guid, BreakpointInfo>> m_script2Bps = new Dictionary<string, Dictionary<Guid, BreakpointInfo>>(StringComparer.CurrentCultureIgnoreCase);

    
    #endregion

    #region private methods

    BreakpointInfo GetBPById(int Id)
    {
      return m_Breakpoints.Values.FirstOrDefault(val => val.Id == Id);
    }

    /// <summary>
    /// Merges internal temp and run-to-cursor line breakpoints that have already been pushed (the
    /// lists ending in 1) with the script's user breakpoints, comparing paths case-insensitively.
    /// </summary>
    public List<BreakpointInfo> GetBreakpointsForFile(String fileName)
    {
        return _InternalTempBreakPointBPs1.Where(
          el => el.Type == Breakpoint.BreakpointType.Line
          && String.Compare(fileName, el.StringScript, true) == 0).ToList().Union(
                 _InternalRunToCursorBreakPointBPs1.Where(
                     el => el.Type == Breakpoint.BreakpointType.Line
                     && String.Compare(fileName, el.StringScript, true) == 0).ToList().Union(
                         getBreakpointsForFile(fileName).Values
                                                        .ToList()
                                  ).ToList()
        ).ToList();
    }

    public List<BreakpointInfo> GetBreakpointsForFileAndLine(String fileName, Document document,int line)
    {
        // line is zero-based; a line past the end of the document yields an empty list instead of
        // an index error.
        if (line >= document.Lines.Count)
        {
            return new List<BreakpointInfo>();
        }

        int startOffset = document.Lines[line].StartOffset;
        int endOffset = document.Lines[line].EndOffset;
        // A breakpoint matches when its start lies in [start, end) or its end lies in (start,
        // end]. For a line spanning 10..20, a breakpoint at 5..12 matches by its end, 20..30 does
        // not match, and 5..30, which encloses the line, does not match either.
        return GetBreakpointsForFile(fileName).Where(
            el => startOffset <= el.startOffset && el.startOffset < endOffset
            || startOffset < el.endOffset && el.endOffset <= endOffset).ToList();
    }

    /// <summary>
    /// Uses the same overlap test as GetBreakpointsForFileAndLine, applied to an arbitrary offset
    /// range.
    /// </summary>
    public List<BreakpointInfo> GetBreakpointsForFileAndRange(String fileName,int startOffset, int endOffset)
    {
        return GetBreakpointsForFile(fileName).Where(
            el => startOffset <= el.startOffset && el.startOffset < endOffset
            || startOffset < el.endOffset && el.endOffset <= endOffset).ToList();
    }

    private void InitBreakpoint()
    {
      // Only .ps1 and .psm1 entries are kept; Dictionary.Add throws if the workspace list holds
      // two entries with the same guid.
      WorkSpaceManager.WorkSpace.WorkSpaceInfo.Breakpoints.ForEach(val => {
          if (CanSetBreakpoint(val.StringScript))
          {
              m_Breakpoints.Add(val.guid, val);
          }
      });
      // Second pass files each kept breakpoint under its script path, creating the per-script map
      // as needed.
      foreach (BreakpointInfo breakpoint in m_Breakpoints.Values)
      {
        Dictionary<Guid, BreakpointInfo> dict = getBreakpointsForFile(breakpoint.StringScript);
        dict.Add(breakpoint.guid, breakpoint);
      }
    }


    /// <summary>
    /// Pushes every user breakpoint in the guid map to the given shell, one ExecuteAction call
    /// each.
    /// </summary>
    private void AddBreakpoints(IShellPart ms)
    {
      foreach (BreakpointInfo bi in m_Breakpoints.Values)
      {
        AddBreakpoint(ms, bi);
      }
    }

    private Dictionary<Guid, BreakpointInfo> getBreakpointsForFile(string fileName)
    {
        Dictionary<Guid, BreakpointInfo> bps;
        if (!m_script2Bps.TryGetValue(fileName, out bps))
        {
            bps = new Dictionary<Guid, BreakpointInfo>();
            m_script2Bps.Add(fileName, bps);
        }
        return bps;
    }

    /// <summary>
    /// Null or empty names do nothing. The script's map is taken and then removed from the
    /// per-script map, so no empty entry is left behind.
    /// </summary>
    public void RemoveAllBreakpointsForFile(PSSyntaxEditorControl psControl,String filename)
    {
        if (!String.IsNullOrEmpty(filename))
        {
            Dictionary<Guid, BreakpointInfo> bps = getBreakpointsForFile(filename);
            m_script2Bps.Remove(filename);
            // Breakpoints are only sent to the runspace for .ps1/.psm1 files, so a remove command
            // is skipped for other extensions.
            bool bShouldRemove = CanSetBreakpoint(filename);
            foreach (BreakpointInfo item in bps.Values)
            {
                if (bShouldRemove)
                {
                    RemoveBreakpoint(this.Shell, item);
                }
                m_Breakpoints.Remove(item.guid);
                if (psControl != null)
                {
                    psControl.RemoveBreakPointIndicator(item.guid,item.IsInternal);
                }                
            }
        }
    }

    /// <summary>
    /// Moves a file's breakpoints from the old name to the new one. An unsaved editor's breakpoints
    /// are filed under its TempFileName, which is why that name stands in for an empty old name.
    /// </summary>
    public void PSSyntaxEditorControl_FileNameChanged(PSSyntaxEditorControl psControl, String newName, String oldName)
    {
        if (String.IsNullOrEmpty(oldName))
        {
            oldName = psControl.TempFileName;
        }
        // Drops anything already filed under the new name, which also frees that key for the Add
        // further down.
        RemoveAllBreakpointsForFile(null, newName);
      
        if (!String.IsNullOrEmpty(newName) && !String.IsNullOrEmpty(oldName))
        {
            Dictionary<Guid, BreakpointInfo> bps = getBreakpointsForFile(oldName);
            m_script2Bps.Remove(oldName);

            if (CanSetBreakpoint(newName))
            {
                m_script2Bps.Add(newName, bps);
                foreach (BreakpointInfo item in bps.Values)
                {
                    // The runspace breakpoint is tied to the script path, so it is removed under
                    // the old path and added again under the new one; renaming also ends the temp
                    // state.
                    RemoveBreakpoint(this.Shell, item);
                    item.StringScript = newName;
                    item.temp = false;
                    AddBreakpoint(this.Shell, item);
                }
            }
            else
            {
                // The new extension cannot hold breakpoints, so they are dropped from the
                // runspace, the guid map and the editor.
                foreach (BreakpointInfo item in bps.Values)
                {
                    RemoveBreakpoint(this.Shell, item);
                    m_Breakpoints.Remove(item.guid);
                    psControl.RemoveBreakPointIndicator(item.guid,item.IsInternal);
                }
            }
        }
        WorkSpaceManager.WorkSpace.WorkSpaceInfo.Breakpoints = getBreakpointsForWorkspace;
    }

    public void PSSyntaxEditorControl_LoadingFile(PSSyntaxEditorControl psControl, String newName)
    {
       
    }

    /// <summary>
    /// Shows indicators for external (non-internal) breakpoints at their line, and snaps internal
    /// ones to a breakable span or drops them.
    /// </summary>
    public void PSSyntaxEditorControl_LoadedFile(PSSyntaxEditorControl psControl, String newName)
    {
        Dictionary<Guid, BreakpointInfo> breakpointsFile = getBreakpointsForFile(newName);
        List<BreakpointInfo> breakpointsToShow = breakpointsFile.Values.Where(el=>el.IsInternal==false).ToList();
        breakpointsToShow.ForEach(bp => setExternalBreakPointIndicator(psControl, bp, true));

        List<BreakpointInfo> breakpointsToMove = breakpointsFile.Values.Where(el => el.IsInternal == true).ToList();
        breakpointsToMove.ForEach(bp => UpdateBreakponitOnFileNameChanged(psControl, breakpointsFile, bp));
       
        WorkSpaceManager.WorkSpace.WorkSpaceInfo.Breakpoints = getBreakpointsForWorkspace;
       
    }

    public void PSSyntaxEditorControl_SavingFile(PSSyntaxEditorControl psControl, String newName, String oldName)
    {
        
    }

    /// <summary>
    /// Reconciles the file's breakpoints with the indicators left in the editor after a save: it
    /// removes breakpoints whose indicator is gone, then moves or recreates indicators and
    /// breakpoint lines to match the current text.
    /// </summary>
    public void PSSyntaxEditorControl_SavedFile(PSSyntaxEditorControl psControl, String newName, String oldName)
    {
        if (String.IsNullOrEmpty(newName))
        {
            newName = psControl.ActualFileName;
        }
        // The returned layers are discarded; both calls run before the "Breakpoint" and
        // "ExternalBreakpoint" layers are read by name below.
        psControl.GetInternalBreakPointSpanIndicatorLayer();
        psControl.GetExternalBreakPointSpanIndicatorLayer();
        Dictionary<Guid, BreakpointInfo> breakpointsFile = getBreakpointsForFile(newName);
        // Internal indicators carry a single Guid tag, while external ones carry a List<Guid>, so
        // several breakpoints can share one indicator; together they give the guids still shown.
        List<BreakpointSpanIndicator> externalEditorGuidBPs = psControl.Document.SpanIndicatorLayers["Breakpoint"].OfType<BreakpointSpanIndicator>().Where(p => p.Tag != null && p.Tag is Guid).ToList();
        List<Guid> guids = new List<Guid>();
        externalEditorGuidBPs.ForEach(p => guids.Add((Guid)p.Tag));
        List<BreakpointSpanIndicator> externalEditorListGuidBPs = psControl.Document.SpanIndicatorLayers["ExternalBreakpoint"].OfType<BreakpointSpanIndicator>().Where(p => p.Tag != null && p.Tag is List<Guid>).ToList();
        externalEditorListGuidBPs.ForEach(si => guids.AddRange((List<Guid>)si.Tag));


        // Since && binds tighter than ||, this keeps a breakpoint when it is internal, or when it
        // has a non-empty span with at least one offset other than -1. External breakpoints at
        // -1/-1, whose line was outside the document, are never deleted here.
        List<BreakpointInfo> breakpointsToDelete = breakpointsFile.Values.Where(el => el.IsInternal || (el.startOffset!=-1 || el.endOffset!=-1) && el.startOffset!=el.endOffset).ToList();

        foreach (BreakpointInfo bp in breakpointsToDelete)
        {
            if (!guids.Contains(bp.guid))
            {
                RemoveBreakpoint(Shell, bp);
                m_Breakpoints.Remove(bp.guid);
                breakpointsFile.Remove(bp.guid);
            }
        }

        // Surviving external breakpoints get a new indicator when none exists, or have their
        // offsets and line taken from the existing one.
        List<BreakpointInfo> breakpointsToShow = breakpointsFile.Values.Where(el => el.IsInternal == false).ToList();
        foreach (BreakpointInfo bp in breakpointsToShow)
        {
            SpanIndicator si = psControl.FindBreakPointIndicatorByGuid(bp.guid, bp.IsInternal);
            if (si==null)
            {
                setExternalBreakPointIndicator(psControl, bp, true);
            }
            else
            {
                updateExternalBreakPointIndicator(psControl, si , bp);
            }              
        }

        // Internal indicators move with edits, so each internal breakpoint adopts its indicator's
        // current range.
        foreach (BreakpointSpanIndicator si in externalEditorGuidBPs)
        {
            if (si.Tag != null)
            {
                BreakpointInfo bpi = null;
                if (m_Breakpoints.TryGetValue((Guid)si.Tag,out bpi)&&bpi.IsInternal)
                {
                    UpdateBreakpoint(psControl, si.TextRange.StartOffset, si.TextRange.EndOffset, bpi);
                }
            }
        }

        WorkSpaceManager.WorkSpace.WorkSpaceInfo.Breakpoints = getBreakpointsForWorkspace;             
    }

    private void UpdateBreakpoint(PSSyntaxEditorControl psControl, int startOffset, int endOffset, BreakpointInfo bp)
    {
        bp.endOffset = endOffset;
        if (bp.startOffset != startOffset)
        {
            DocumentPosition dp = psControl.Document.OffsetToPosition(startOffset);
            bp.startOffset = startOffset;
            // A null line also forces the runspace breakpoint to be recreated.
            if (bp.line != dp.Line + 1||!bp.line.HasValue)
                {
                    RemoveBreakpoint(Shell, bp);
                    bp.line = dp.Line + 1;
                    AddBreakpoint(Shell, bp);                
                }
        }
    }

    private void updateExternalBreakPointIndicator(PSSyntaxEditorControl psControl, SpanIndicator si, BreakpointInfo bp)
    {
        int startOffset = bp.startOffset;
        // The indicator still covers the stored range, so there is nothing to update.
        if (startOffset == si.TextRange.StartOffset && bp.endOffset == si.TextRange.EndOffset)
        {
            return;
        }
        bp.startOffset=si.TextRange.StartOffset;
        bp.endOffset = si.TextRange.EndOffset;
        DocumentPosition dp = psControl.Document.OffsetToPosition(si.TextRange.StartOffset);
        if (bp.line != dp.Line + 1 || !bp.line.HasValue)
        {
            RemoveBreakpoint(Shell, bp);
            bp.line = dp.Line + 1;
            AddBreakpoint(Shell, bp);
        }

        
    }

    /// <summary>
    /// Uses the stored start offset to find the enclosing breakable span; if none exists or the
    /// span is empty, the breakpoint is removed without moving the caret.
    /// </summary>
    private void UpdateBreakponitOnFileNameChanged(PSSyntaxEditorControl psControl, Dictionary<Guid, BreakpointInfo> breakpointsFile, BreakpointInfo bp)
    {
        int startOffset, EndOffset;
        if (PSSyntaxEditorScriptPreprocessor.IsOffsetBreakPointAllowed(psControl.Document, bp.startOffset, out startOffset, out EndOffset)
            && startOffset != EndOffset)
        {
            UpdateBreakpoint(psControl, startOffset, EndOffset, bp);
            psControl.AddBreakPointIndicator(bp.startOffset, bp.endOffset, bp.guid);
        }
        else
        {
            _removeBreakpoint(Shell, psControl, breakpointsFile, bp, false);
        }
    }

    private void AddBreakpoint(IShellPart ms, BreakpointInfo _bp)
    {
        // The bNested argument supplied by ExecuteAction is not used; the runspace Id is stored in
        // AddBreakpoint_.
        debuggerManager.ExecuteAction(bNested => AddBreakpoint_(ms, _bp));
    }

    void AddBreakpoint_(IShellPart ms, BreakpointInfo _bp)
    {
        // Runs the set command with the host UI's IgnoreOutput property set to true through
        // PropertyRestorer for this block.
        using (var restorer = new PropertyRestorer((DebuggerManager.PSHost.UI as MonadHostUI), "IgnoreOutput", true))
        {
            System.Management.Automation.Breakpoint bp = ExecuteCommand(ms, _bp.CommandSet());
            if (bp != null)
            {               
                // The runspace Id is how DebuggerManager_Runspace_BreakpointUpdated later matches
                // a runspace removal to this breakpoint.
                _bp.Id = bp.Id; 
            }
        }
    }

    void RemoveBreakpoint(IShellPart ms, BreakpointInfo _bp)
    {
      debuggerManager.ExecuteAction(bNested => ExecuteCommand(ms, _bp.CommandRemove()));
    }

    /// <summary>
    /// Returns the Breakpoint when the first result wraps one, and null for no result, DBNull or
    /// any other object, which is the normal case for a remove command. The flag is cleared on both
    /// return paths.
    /// </summary>
    System.Management.Automation.Breakpoint ExecuteCommand(IShellPart ms, String command)
    {
      using (var restorer =new PropertyRestorer((DebuggerManager.PSHost.UI as MonadHostUI),"IgnoreOutput",true))
       {
      internal_change_bp = true;      
      PSObject res = null;      
      res = debuggerManager.ExecuteCommand(ms.GetRunspace(), command);
      if (res != null && !DBNull.Value.Equals(res.ImmediateBaseObject))
      {
        System.Management.Automation.Breakpoint bp = res.ImmediateBaseObject as System.Management.Automation.Breakpoint;
        if (bp != null)
        {
          internal_change_bp = false;
          return bp;
        }
      }
      internal_change_bp = false; 
      return null;
     }
    }

    /// <summary>
    /// Unlike AddBreakpoint, this and RemoveBreakpoint1 run the command directly on the runspace
    /// instead of through DebuggerManager.ExecuteAction; bNested is passed along but not read in
    /// ExecuteCommand1.
    /// </summary>
    void AddBreakpoint1(IShellPart ms, BreakpointInfo _bp, bool bNested)
    {
        System.Management.Automation.Breakpoint bp = ExecuteCommand1(ms, _bp.CommandSet(),bNested); 
        if (bp != null)
        {
          _bp.Id = bp.Id; 
        }        
    }

    void RemoveBreakpoint1(IShellPart ms, BreakpointInfo _bp, bool bNested )
    {       
        ExecuteCommand1(ms, _bp.CommandRemove(), bNested);        
    }

    System.Management.Automation.Breakpoint ExecuteCommand1(IShellPart ms, String command, bool bNested)
    {
      internal_change_bp = true;
      
      PSObject res = null;
      using (Logger.StaticLastCreatedLogger.LogScope()) {
        // A failing command is logged as a warning and treated as having no result, so the caller
        // gets null.
        try
        {
          Collection<PSObject> resources = ms.GetRunspace().ExecuteCommand(command);
          if (resources != null && resources.Count > 0)
            res = resources[0];
        }
        catch (Exception e)
        {
          Logger.StaticLogWarning(e);
                }
            }
      if (res != null && !DBNull.Value.Equals(res.ImmediateBaseObject))
        {
            System.Management.Automation.Breakpoint bp = res.ImmediateBaseObject as System.Management.Automation.Breakpoint;
            if (bp != null)
          {
          internal_change_bp = false;
          return bp;
          }
        }
      internal_change_bp = false; 
      return null;    
    }


    void DebuggerManager_Runspace_BreakpointUpdated(object sender, BreakpointUpdatedEventArgs e)
    {
        // Ignores updates caused by this class's own commands, so a breakpoint is not filed twice.
        if (internal_change_bp)
        {
            return;
        }
        try
        {
            // Only line breakpoints are mirrored, since only they map to a place in a file.
            if (e.Breakpoint is LineBreakpoint)
            {
                if (e.UpdateType == BreakpointUpdateType.Removed)
                {                    
                    // Matches by runspace Id, which AddBreakpoint_ and AddBreakpoint1 copy into
                    // the BreakpointInfo; unmatched or non-line entries are ignored.
                    BreakpointInfo val = m_Breakpoints.Values.FirstOrDefault(val1 => val1.Id == e.Breakpoint.Id);
                    if (val == null || val.Type != Breakpoint.BreakpointType.Line) return;
                    Dictionary<Guid, BreakpointInfo> bps = getBreakpointsForFile(val.StringScript);
                    m_Breakpoints.Remove(val.guid);
                    bps.Remove(val.guid);                    
                    // The control is null when the script isn't open in an editor; the maps are
                    // updated either way.
                    var ctrl = debuggerManager.GetControlFromFileFunc(new SelectFileArgs(val.StringScript,false));
                    if (ctrl!=null)
                    {
                        ctrl.RemoveBreakPointIndicator(val.guid,val.IsInternal);
                    }
                    WorkSpaceManager.WorkSpace.WorkSpaceInfo.Breakpoints = getBreakpointsForWorkspace;
                }
                else if (e.UpdateType == BreakpointUpdateType.Set)
                {
                    var bi = new BreakpointInfo(new Breakpoint(e.Breakpoint)); // we can't add non-line bp to a file
                    if (!(bi.Type == Breakpoint.BreakpointType.Line)) return;
                    Dictionary<Guid, BreakpointInfo> bps = getBreakpointsForFile(bi.StringScript);
                    m_Breakpoints.Add(bi.guid, bi);
                    bps.Add(bi.guid, bi);  
                    // A null control leaves the new breakpoint's offsets as constructed, because
                    // setExternalBreakPointIndicator does nothing without a control.
                    var ctrl = debuggerManager.GetControlFromFileFunc(new SelectFileArgs(bi.StringScript, false));
                    setExternalBreakPointIndicator(ctrl, bi, true);  // add external bp indicator
                    WorkSpaceManager.WorkSpace.WorkSpaceInfo.Breakpoints = getBreakpointsForWorkspace;                 
                }
            }
        }
        catch (ActionPreferenceStopException )
        {
        }
    }

    private void setExternalBreakPointIndicator(PSSyntaxEditorControl psControl, BreakpointInfo bp, bool addIndicator)
    {
        if (psControl!=null)
        {
            int lineInFile = bp.Line > 0 ? bp.Line - 1 : 0; // Line in file
            int count = psControl.Document.Lines.Count;
            if (lineInFile < count)
            {
                int startOfLine = psControl.Document.Lines[lineInFile].StartOffset;
                int startOfNextLine = startOfLine;
                if (lineInFile < count - 1)
                {
                    startOfNextLine = psControl.Document.Lines[lineInFile + 1].StartOffset;
                }
                else if (!psControl.Document.Lines[lineInFile].TextRange.IsZeroLength)
                {
                    startOfNextLine = psControl.Document.Lines[lineInFile].EndOffset;
                }
                if (startOfLine != startOfNextLine)
                {
                    bp.startOffset = startOfLine;
                    bp.endOffset = startOfNextLine;
                    if (addIndicator)
                    {
                        psControl.AddExternalBreakPointIndicator(startOfLine, startOfNextLine, bp.guid);
                    }
                }
                else
                {
                    bp.startOffset = -1;
                    bp.endOffset = -1;
                }
            }
            else
            {
                bp.startOffset = -1;
                bp.endOffset = -1;
            }

        }

    }

    /// <summary>
    /// Only .ps1 and .psm1 qualify; ToLower makes the check case-insensitive.
    /// </summary>
    private bool CanSetBreakpoint(String s)
    {
       
        bool bResult = false;
        String ext = Path.GetExtension(s).ToLower();
        switch (ext)
        {
          case ".ps1":
                bResult = true;
                break;
            case ".psm1":
                bResult = true;
                break;
        }
        return bResult;
    }

    #endregion

    #region public methods
    /// <summary>
    /// Files with other extensions are ignored. The simple mode works on whole lines, while the
    /// normal mode works on the breakable span the preprocessor finds at the offset.
    /// </summary>
    public void ToggleBreakpoint(PSSyntaxEditorControl psControl,int offset,bool simpleAlgorithm) 
    {
        if (CanSetBreakpoint(psControl.ActualFileName))
        {
            Dictionary<Guid, BreakpointInfo> breakpointsFile = getBreakpointsForFile(psControl.ActualFileName);
            if (simpleAlgorithm)
            {
                // Runs save reconciliation first, so stored offsets and lines match the current
                // text before matching by line.
                PSSyntaxEditorControl_SavedFile(psControl, psControl.ActualFileName, String.Empty);
                ToggleBreakpointSimple(psControl, offset, breakpointsFile);
            }
            else
            {
                ToggleBreakpointNormal(psControl, offset, breakpointsFile);
            }
            WorkSpaceManager.WorkSpace.WorkSpaceInfo.Breakpoints = getBreakpointsForWorkspace;
        }
    }

    /// <summary>
    /// The offset is moved to the start of its line. If breakpoints exist on that one-based line,
    /// all are removed and the caret returns to the line start; otherwise a breakpoint is set on
    /// the breakable span found from the line start.
    /// </summary>
    public void ToggleBreakpointSimple(PSSyntaxEditorControl psControl, int offset, Dictionary<Guid, BreakpointInfo> breakpointsFile)
    {
        DocumentPosition dp = psControl.Document.OffsetToPosition(offset);       
        dp = new DocumentPosition(dp.Line, 0);
        offset = psControl.Document.PositionToOffset(dp);
        List<BreakpointInfo> bplist = breakpointsFile.Values.Where(el => el.Line == (dp.Line + 1)).ToList();
        if (bplist.Count == 0)
        {
            int startOffset, endOffset;
            if (PSSyntaxEditorScriptPreprocessor.IsOffsetBreakPointAllowed(psControl.Document, offset, out startOffset, out endOffset)
                && startOffset != endOffset)
            {
                dp = psControl.Document.OffsetToPosition(startOffset);
                // The span can start on a later line than the clicked one, so that line is checked
                // again, and the span is checked for indicators, before setting a new breakpoint.
                bplist = breakpointsFile.Values.Where(el => el.Line == (dp.Line + 1)).ToList();
                if (bplist.Count == 0)
                {
                    var guids = psControl.FindAllBreakPointIndicatorGuids(startOffset, endOffset);
                    if (guids.Count == 0)
                    {
                        _setBreakpoint1(Shell, psControl, breakpointsFile, startOffset, endOffset, true);
                    }
                }
            }
        }
        else
        {

            foreach (BreakpointInfo bp in bplist)
            {
                _removeBreakpoint(Shell, psControl, breakpointsFile, bp, false);
            }
            psControl.Caret.Offset = offset;
        }
    } 

    /// <summary>
    /// Toggles at the breakable span containing the offset: it removes every breakpoint whose
    /// indicator lies in the span, or sets one when there are none. Offsets with no breakable span
    /// do nothing.
    /// </summary>
    public void ToggleBreakpointNormal(PSSyntaxEditorControl psControl, int offset, Dictionary<Guid, BreakpointInfo> breakpointsFile)
    {        
            int startOffset, endOffset;
            if (PSSyntaxEditorScriptPreprocessor.IsOffsetBreakPointAllowed(psControl.Document, offset, out startOffset, out endOffset)
                && startOffset != endOffset)
            {                
                var guids = psControl.FindAllBreakPointIndicatorGuids(startOffset,endOffset);
                if (guids.Count == 0)
                {
                    _setBreakpoint1(Shell, psControl, breakpointsFile, startOffset, endOffset, false);
                }
                else
                {
                    foreach (Guid guid in guids)
                    {
                        // The indexer throws KeyNotFoundException if an indicator's guid isn't in
                        // the guid map.
                        var bp = m_Breakpoints[guid];
                        _removeBreakpoint(Shell, psControl, breakpointsFile, bp, false);
                    }
                }
            }
     }



   
    /// <summary>
    /// Removes from the runspace, both maps and the editor in that order; the caret moves only when
    /// asked and when the editor returned a position other than -1.
    /// </summary>
    private void _removeBreakpoint(IShellPart ms, PSSyntaxEditorControl psControl, Dictionary<Guid, BreakpointInfo> breakpointsFile, BreakpointInfo bp, bool moveCaret)
    {
        RemoveBreakpoint(ms, bp);
        m_Breakpoints.Remove(bp.guid);
        breakpointsFile.Remove(bp.guid); 
        int pos = psControl.RemoveBreakPointIndicator(bp.guid,bp.IsInternal);
        if (moveCaret && pos != -1)
        {
            psControl.Caret.Offset = pos;
        }
    }

    /// <summary>
    /// The line is one-based from the span start. The runspace call comes first, so the Id is set
    /// before the breakpoint is filed and shown.
    /// </summary>
    private void _setBreakpoint1(IShellPart ms, PSSyntaxEditorControl psControl, Dictionary<Guid, BreakpointInfo> breakpointsFile, int startOffset, int endOffset, bool moveCaret)
    {
        DocumentPosition dp = psControl.Document.OffsetToPosition(startOffset);
        BreakpointInfo bp = BreakpointInfo.CreateBreakpointLine(psControl.ActualFileName, dp.Line + 1);
        bp.startOffset = startOffset;
        bp.endOffset = endOffset;
        // An editor with no Filename makes the breakpoint temp, which keeps it out of the
        // workspace list.
        bp.temp = String.IsNullOrEmpty(psControl.Filename);
        AddBreakpoint(ms, bp);
        m_Breakpoints.Add(bp.guid, bp);
        breakpointsFile.Add(bp.guid, bp);
        psControl.AddBreakPointIndicator(startOffset,endOffset, bp.guid);
        if (moveCaret && startOffset != -1)
        {
            psControl.Caret.Offset = startOffset;
        }
    }
    #endregion

    /// <summary>
    /// When the debugger switches to a new non-null shell while available, all stored user
    /// breakpoints are pushed into it.
    /// </summary>
    void DebuggerManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (String.Equals(e.PropertyName, "Shell"))
      {
        ValueChangedEventArgs<IShellPart> args = e as ValueChangedEventArgs<IShellPart>;
        if (args != null && args.CurrentValue != null && debuggerManager.Availability)
        {
          AddBreakpoints(this.Shell);
        }
      }
    }

    void DebuggerManager_AvailabilityChanged(object sender, TypedEventArgs<bool> e)
    {
    }

    #region PS-specific BP
    
    /// <summary>
    /// Each kind has two lists. The plain list queues breakpoints not yet sent, and the list ending
    /// in 1 holds those pushed by CheckAndSetPSBreakPoint until ClearTempPSBreakPoint removes them.
    /// </summary>
    private List<BreakpointInfo> _InternalTempBreakPointBPs = new List<BreakpointInfo>();
    private List<BreakpointInfo> _InternalRunToCursorBreakPointBPs = new List<BreakpointInfo>();
    private List<BreakpointInfo> _InternalFullTimeBreakPointBPs = new List<BreakpointInfo>();

    private List<BreakpointInfo> _InternalTempBreakPointBPs1 = new List<BreakpointInfo>();
    private List<BreakpointInfo> _InternalRunToCursorBreakPointBPs1 = new List<BreakpointInfo>();
    private List<BreakpointInfo> _InternalFullTimeBreakPointBPs1 = new List<BreakpointInfo>();

    /// <summary>
    /// internal breakpoints are the breakpoints that are not visualed in appropriate file and not saved between 
    /// the script restarts. The user can't operate all of them
    /// </summary>
    public List<BreakpointInfo> AllInternalBreakPointBPs
    {
        get
        {
            // Run-to-cursor breakpoints are not included.
            return _InternalTempBreakPointBPs1.Union(_InternalFullTimeBreakPointBPs1).ToList();
        }
    }
    /// <summary>
    /// sets PS break point for "Run to cursor" event
    /// </summary>
    public void SetPSBreakPoint(PSSyntaxEditorControl psControl, String filename, int line, int column)
    {
        if (!CanSetBreakpoint(filename))
        {
            return;
        }
        BreakpointInfo _bp = BreakpointInfo.CreateBreakpointLine(filename, line);
        // line and column are one-based, while DocumentPosition is zero-based.
        DocumentPosition dp = new DocumentPosition(line - 1, column - 1);
        _bp.startOffset = psControl.Document.PositionToOffset(dp);
        // Starts as a zero-length span at the cursor and widens to the enclosing breakable span
        // with its line if the preprocessor finds one; it is only queued here.
        _bp.endOffset = _bp.startOffset;
        _InternalRunToCursorBreakPointBPs.Add(_bp);
       
        int startOffset, endOffset;
        if (PSSyntaxEditorScriptPreprocessor.IsOffsetBreakPointAllowed(psControl.Document, _bp.startOffset, out startOffset, out endOffset)
            && startOffset != endOffset)
        {
            _bp.startOffset = startOffset;
            _bp.endOffset = endOffset;
            dp = psControl.Document.OffsetToPosition(startOffset);
            _bp.line = dp.Line + 1;       
        }
    }

    /// <summary>
    /// sets input PS break point and external BP indicator for inital step into
    /// </summary>
    public void SetInitialPSBreakPoint(PSSyntaxEditorControl psControl,  String filename, int line)
    {
        if (!CanSetBreakpoint(filename))
        {
            return;
        }
        BreakpointInfo _bp1 = BreakpointInfo.CreateBreakpointCommand(null, "*"); // break on each command
        _InternalTempBreakPointBPs.Add(_bp1);

        BreakpointInfo _bp = BreakpointInfo.CreateBreakpointLine(filename,line);
        DocumentPosition dp = new DocumentPosition(line - 1, 0);
        _bp.startOffset = psControl.Document.PositionToOffset(dp);
        // Recomputes both offsets from the line number without adding an indicator, replacing the
        // start set above, or gives -1/-1 when the line isn't in the document.
        setExternalBreakPointIndicator(psControl, _bp, false);
        _InternalTempBreakPointBPs.Add(_bp);      
    }

    /// <summary>
    /// sets input PS break point for Break operation 
    /// </summary>
    public void SetInitialPSBreakPointForBreakOperation( String filename)
    {
        // An empty file name is allowed through, so break works without a script; only a name with
        // another extension returns early.
        if (!String.IsNullOrEmpty(filename) && !CanSetBreakpoint(filename))
        {
            return;
        }
        BreakpointInfo _bp1 = BreakpointInfo.CreateBreakpointCommand(null, "*"); // break on each command
        // The command breakpoint fires on each command, but this action only pauses while the
        // static BreakExecuting setting is true.
        _bp1.StringAction = "{ if ([FenreRix.ScriptEditor.DebuggerSettings]::BreakExecuting -eq $true) { break; } }";
        _InternalFullTimeBreakPointBPs.Add(_bp1);
    }


    /// <summary>
    /// checks if we should still set TEMP  breakpoints. removes unneccessary breakpoints        
    /// </summary>
    public void CheckAndSetPSBreakPoint(bool bNested)
    {
        // Queues are flushed in the order run-to-cursor, temp, then full-time.
        CheckAndSetPSBreakPoint(bNested,ref  _InternalRunToCursorBreakPointBPs,
                                               ref _InternalRunToCursorBreakPointBPs1);

        CheckAndSetPSBreakPoint(bNested,ref  _InternalTempBreakPointBPs,
                                               ref _InternalTempBreakPointBPs1);

        CheckAndSetPSBreakPoint(bNested, ref _InternalFullTimeBreakPointBPs,
                                               ref _InternalFullTimeBreakPointBPs1);
        
    }

    /// <summary>
    /// Each queued breakpoint is pushed and recorded as pushed only while the debugger is
    /// available; the queue is cleared either way, so entries are dropped when it is unavailable.
    /// </summary>
    void CheckAndSetPSBreakPoint(bool bNested, ref List<BreakpointInfo> BPs, ref List<BreakpointInfo> BPs1)
    {
        if (debuggerManager.Availability)
        {
                foreach (BreakpointInfo bp in BPs)
                {
                        AddBreakpoint1(Shell, bp,bNested);
                        BPs1.Add(bp);
                }
        }
        BPs.Clear();
    }

    /// <summary>
    /// When the debugger is unavailable, nothing is removed and the pushed lists keep their
    /// entries.
    /// </summary>
    public void ClearTempPSBreakPoint(bool bNested)
    {
        if (debuggerManager.Availability)
        {
            ClearPSBreakPoint(_InternalRunToCursorBreakPointBPs1,bNested);
            ClearPSBreakPoint(_InternalTempBreakPointBPs1,bNested);
            ClearPSBreakPoint(_InternalFullTimeBreakPointBPs1,bNested);                     
        }        
    }

    /// <summary>
    /// Sends a remove command for each breakpoint, then empties the list, even when some removes
    /// fail.
    /// </summary>
    public void ClearPSBreakPoint(List<BreakpointInfo> BPs, bool bNested)
    {
        foreach (BreakpointInfo bp in BPs)
        {
            RemoveBreakpoint1(Shell, bp,bNested);            
        }
        BPs.Clear();
    }

    #endregion
  }
}
