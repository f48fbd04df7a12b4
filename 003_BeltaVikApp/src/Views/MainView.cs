/*
 * Routes user requests to scroll to or highlight a person in the family view, plus keyboard
 * navigation and horizontal wheel scrolling. Render consumes the view model's ScrollToPersonId and
 * HighlightPersonId once each, clearing them so each request runs one time. It either hands them
 * to FamilyView or finds the card's realized container, centres it with the stepped flick scroll,
 * then flashes it. Arrow keys move focus through the view model, and SmoothScrollListTo then eases
 * the list toward the pinned card.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BeltaVik.App.ViewModels;
namespace BeltaVik.App.Views;
public partial class MainView:UserControl {
    static readonly FuncDataTemplate<CardViewModel> CardTemplate=new((_,_)=>BuildCard());
    public MainView(){
        // The view model's load command runs each time the control is loaded.
        Loaded+=(_,_)=>ViewModel.LoadCommand.Execute(null);
        // The handler is removed before it is added, so a strip panel that loads more than once
        // still has a single wheel handler.
        Control.LoadedEvent.AddClassHandler(typeof(Panel),(s,_)=>{if(s is Panel p&&p.Classes.Contains("erail-strip")){p.RemoveHandler(InputElement.WheelChangedEvent,Strip);p.AddHandler(InputElement.WheelChangedEvent,Strip);}});
    }
    /// <summary>
    /// Turns vertical wheel motion into horizontal scrolling of the nearest ScrollViewer, at 120
    /// units per wheel step; for example, Delta.Y 1 moves Offset.X left by 120. It also pins Y to 0
    /// and marks the event handled.
    /// </summary>
    private void Strip(object? sender,PointerWheelEventArgs e){var s=(sender as StyledElement)?.FindAncestorOfType<ScrollViewer>();if(s!=null){s.Offset=new(s.Offset.X-e.Delta.Y*120,0);e.Handled=true;}}
    public override void Render(DrawingContext c){
        base.Render(c);
        var pending=ViewModel.ScrollToPersonId;var highlight=ViewModel.HighlightPersonId;
        if(pending==null&&highlight==null)return;
        // Forces layout first so container bounds and TranslatePoint are current.
        UpdateLayout();
        if(pending is not null)ViewModel.ScrollToPersonId=null;
        if(highlight is not null)ViewModel.HighlightPersonId=null;
        bool done;
        if(FamilyView is not null)done=FamilyView.ScrollTo(pending,highlight);
        else{
            if(pending is null||CardsList is null||Scroller is null){
                if(highlight is not null)FamilyView?.Flash(highlight);
                return;
            }
            // Prefer the circle (descendant) over the row, so flashing a card won't
            // re-trigger the whole-row "I need scrolling" wanted halo.
            Control? el=null;
            double h=0;
            foreach(var d in CardsList.GetRealizedContainers()){
                // Only realized containers are searched, so a card scrolled out of virtualization
                // isn't found here.
                if(d is not DataContextProvider{DataContext:CardViewModel m}||m.Row.Person.Id!=pending)continue;
                if(d.Find<Control>("DotPart") is{} dot){el=dot;h=dot.Bounds.Height;break;}
                // With no DotPart, scanning continues, so the last matching container is used.
                el=d;h=d.Bounds.Height;
            }
            done=el is not null;
            if(done&&Scroller is not null){
                // Target offset centres the element; for example, offset 500, point Y 700 and
                // viewport 400 give 500+700-200 = 1000.
                var t=el!.TranslatePoint(new(0,h/2),Scroller);
                // The lift passed to flick is the element height, or 60 when that height is 0,
                // plus 24.
                if(t is not null){var tgt=Scroller.Offset.Y+t.Value.Y-Scroller.Viewport.Height/2;if(Math.Abs(tgt-Scroller.Offset.Y)>1)DispatcherTimer.RunOnce(()=>flick(tgt,(h>0?h:60)+24,0),TimeSpan.FromMilliseconds(80));}
            }
        }
        // When a target was found, the flash waits 120 ms so it lands after the scroll has
        // started.
        if(done&&highlight is not null)
            DispatcherTimer.RunOnce(()=>FamilyView?.Flash(highlight),TimeSpan.FromMilliseconds(120));
        else if(highlight is not null)FamilyView?.Flash(highlight);
    }
    // Animate the scroll offset from current to target so TwoDTreeView can run per-frame
    // connector tracking (which depends on its own viewport cache).
    int glide;
    /// <summary>
    /// Each frame moves 12% of the remaining gap for frames 0 to 7 and 22% after that, but never
    /// less than lift. It stops within lift (at least 3) of the target, or after frame 140. For
    /// example, gap 500 and lift 84 give a first step of 84 rather than 60.
    /// </summary>
    void flick(double to,double lift,int frame){
        if(Scroller is not {} s||frame>140)return;
        var gap=to-s.Offset.Y;
        if(Math.Abs(gap)<=Math.Max(lift,3))return;
        if(frame==0)FamilyView?.Find<Controls.TwoDTreeView>("Map")?.BeginAutoPan();
        var step=gap*(frame<8?0.12:0.22);
        if(Math.Abs(step)<lift)step=Math.Sign(gap)*lift;
        s.Offset=new(s.Offset.X,s.Offset.Y+step);
        DispatcherTimer.RunOnce(()=>flick(to,lift,frame+1),TimeSpan.FromMilliseconds(22));
    }
    protected override void OnKeyDown(KeyEventArgs e){
        if(e.Key==Key.Escape&&(ViewModel.DetailMode is DetailMode.Modal or DetailMode.Panel)){ViewModel.CancelDetailCommand.Execute(null);e.Handled=true;return;}
        // Only an exact Ctrl modifier blocks navigation; combinations such as Ctrl+Shift pass
        // through.
        if(ViewModel.Detail is not null||e.KeyModifiers==KeyModifiers.Control)return;
        if(TextBoxInput(e.Source)||(e.Key==Key.Back&&TextBoxInput(FocusManager?.GetFocusedElement())))return;
        // Direction codes passed to MoveFocus are 1 for Left, 2 for Up, 3 for Right and 4 for
        // Down.
        var d=e.Key switch{Key.Left=>1,Key.Up=>2,Key.Right=>3,Key.Down=>4,_=>-1};
        if(d<0)return;
        ViewModel.MoveFocus(d);e.Handled=true;
        if(ViewModel.PinnedCard?.Row.Person.Id is not {} id||FamilyView?.Mode!=FamilyViewMode.Cards)return;
        DispatcherTimer.RunOnce(()=>SmoothScrollListTo(id),TimeSpan.FromMilliseconds(24));
    }
    bool TextBoxInput(object? e)=>e is TextBox or NumericUpDown or CalendarDatePicker or DatePicker or TimePicker or ColorPicker or ColorEditor or PasswordBox;
    void SmoothScrollListTo(string personId,int tries=6){
        if(Scroller is null||CardsList is null)return;
        var d=CardsList.GetRealizedContainers().OfType<DataContextProvider>().FirstOrDefault(d=>d.DataContext is CardViewModel m&&m.Row.Person.Id==personId);
        // The card may not be realized yet, so the lookup retries every 70 ms, up to 6 more times.
        if(d is null){if(tries>0)DispatcherTimer.RunOnce(()=>SmoothScrollListTo(personId,tries-1),TimeSpan.FromMilliseconds(70));return;}
        var t=d.TranslatePoint(new(0,d.Bounds.Height/2),Scroller);if(t is null)return;
        var to=Scroller.Offset.Y+t.Value.Y-Scroller.Viewport.Height/2;
        // The list doesn't scroll when the card is already within its own height plus 24 of
        // centre.
        if(Math.Abs(to-Scroller.Offset.Y)<=d.Bounds.Height+24)return;
        var from=Scroller.Offset.Y;var run=++glide;const double dur=0.45;
        double start=-1;
        top??=TopLevel.GetTopLevel(this);if(top==null)return;
        void tick(TimeSpan time){
            if(run!=glide||top==null)return;
            if(start<0)start=time.TotalSeconds;
            // Cubic ease-out over 0.45 s; at p = 0.5 the offset is 87.5% of the way there.
            var p=Math.Min(1,(time.TotalSeconds-start)/dur);var e=1-Math.Pow(1-p,3);
            Scroller.Offset=new(Scroller.Offset.X,from+(to-from)*e);
            if(p<1)top.RequestAnimationFrame(tick);
        }
        top.RequestAnimationFrame(tick);
    }
    TopLevel? top;
}
