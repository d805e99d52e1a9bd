/*
 * Carries one paragraph row for a mapping list: its text, its position, its merge and match flags,
 * the mapped rule name and the underlying ParagraphAnalysis.
 */
using System.ComponentModel;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant;

public class MappingRowItem : INotifyPropertyChanged
{
    public int    Index           { get; set; }
    public string TextPreview     { get; set; } = string.Empty;
    public string FullText        { get; set; } = string.Empty;
    public bool   IsUnmatched     { get; set; }
    public bool   IsMergedCell    { get; set; }
    public int    MergedCount     { get; set; }
    public string SectionContext  { get; set; } = string.Empty;
    public string MappedRuleName  { get; set; } = string.Empty;
    public string SourceDesc      { get; set; } = string.Empty;
    /// <summary>
    /// Initialised with null!, so it stays null until a caller assigns it.
    /// </summary>
    public ParagraphAnalysis Analysis { get; set; } = null!;

    /// <summary>
    /// Only IsHighlighted raises PropertyChanged, so changes to the other properties after binding
    /// are not announced to the view.
    /// </summary>
    private bool _isHighlighted;
    public bool IsHighlighted
    {
        get => _isHighlighted;
        set { _isHighlighted = value; OnPropertyChanged(nameof(IsHighlighted)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
