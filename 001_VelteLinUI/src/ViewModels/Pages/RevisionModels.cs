/*
 * Builds display models for a revision page: director row groups that collapse to three entries,
 * measurement cards with bar rows and optional two-column comparisons, and editable rows that pick
 * a source and origin department. DirectorGroup refreshes its derived values only when NotifyItems
 * runs, which expansion changes trigger. RevisionEditRow passes itself to a caller-supplied save
 * delegate and shows any thrown message in Error.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using VelteLin.Core.Models;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>
/// HasVideo is true only when a Video card was given, since that parameter defaults to null.
/// </summary>
public sealed record DirectorRow(string Title,string Subtitle,string Label,MaterialIconKind Icon,ICommand Command,EpisodesListCardViewModel? Video=null){public bool HasVideo=>Video is not null;}
public partial class DirectorGroup:ObservableObject{public string Key{get;}public string Title{get;}public MaterialIconKind Icon{get;}[ObservableProperty]private bool _expanded;[ObservableProperty]private string _emptyText;public ObservableCollection<DirectorRow> Items{get;}public System.Collections.Generic.IEnumerable<DirectorRow> VisibleItems=>Expanded?Items:Items.Take(3);public bool IsEmpty=>Items.Count==0;public string ActionText=>Expanded?"Daha az ↑":$"Tümünü gör ({Items.Count}) →";public ICommand ToggleCommand{get;}
/// <summary>
/// Items is a new collection copied from the given sequence, and the toggle command only flips
/// Expanded; the change hook then refreshes the bound values.
/// </summary>
public DirectorGroup(string key,string title,MaterialIconKind icon,System.Collections.Generic.IEnumerable<DirectorRow> items,string emptyText){Key=key;Title=title;Icon=icon;Items=new ObservableCollection<DirectorRow>(items);_emptyText=emptyText;ToggleCommand=new RelayCommand(()=>Expanded=!Expanded);}
/// <summary>
/// VisibleItems, IsEmpty and ActionText are computed, so editing Items does not refresh them and
/// this must be called afterwards. With five items collapsed, the first three show and the action
/// reads "Tümünü gör (5) →".
/// </summary>
public void NotifyItems(){OnPropertyChanged(nameof(VisibleItems));OnPropertyChanged(nameof(IsEmpty));OnPropertyChanged(nameof(ActionText));}
partial void OnExpandedChanged(bool value)=>NotifyItems();}
public sealed record MeasurementBar(string Label,string Display,double Progress,bool HasValue,int Count);
public sealed record ComparisonRow(string Label,string Left,string Right);
/// <summary>
/// Rows and Comparisons are copied into lists, and a null comparison sequence becomes an empty
/// list. IsEmpty holds only when both lists are empty.
/// </summary>
public sealed class MeasurementCard{public MeasurementCard(string title,string description,MaterialIconKind icon,string value,string footer,System.Collections.Generic.IEnumerable<MeasurementBar> rows,System.Collections.Generic.IEnumerable<ComparisonRow>? comparisons=null,string leftTitle="",string rightTitle=""){Title=title;Description=description;Icon=icon;Value=value;Footer=footer;Rows=rows.ToList();Comparisons=comparisons?.ToList()??new List<ComparisonRow>();LeftTitle=leftTitle;RightTitle=rightTitle;}public string Title{get;}public string Description{get;}public MaterialIconKind Icon{get;}public string Value{get;}public string Footer{get;}public List<MeasurementBar> Rows{get;}public List<ComparisonRow> Comparisons{get;}public string LeftTitle{get;}public string RightTitle{get;}public bool HasComparison=>Comparisons.Count>0;public bool IsEmpty=>Rows.Count==0&&!HasComparison;}
public partial class RevisionEditRow:ObservableObject{public string Title{get;}public DirectorChoice[] Sources{get;}=[new(){Id="unknown",Name="Belirtilmedi"},new(){Id="director",Name="Yönetmen"},new(){Id="channel",Name="Kanal"}];public List<DirectorChoice> Departments{get;}[ObservableProperty]private DirectorChoice _source;[ObservableProperty]private DirectorChoice _origin;[ObservableProperty]private string _error="";public IAsyncRelayCommand SaveCommand{get;}
/// <summary>
/// A department without an Id is put first as a placeholder. Source and Origin fall back to the
/// first entry of their lists when no Id matches. Save clears Error before awaiting and keeps the
/// exception message on failure.
/// </summary>
public RevisionEditRow(RevisionMeasurement data,List<DirectorChoice> departments,Func<RevisionEditRow,Task> save){Title=data.Title;Departments=[new(){Name="Kaynak departman belirtilmedi"},..departments];Source=Sources.FirstOrDefault(s=>s.Id==data.Source)??Sources[0];Origin=Departments.FirstOrDefault(d=>d.Id==data.OriginDepartmentId)??Departments[0];SaveCommand=new AsyncRelayCommand(async()=>{try{Error="";await save(this);}catch(Exception ex){Error=ex.Message;}});}}
