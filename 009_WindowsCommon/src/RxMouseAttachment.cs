using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Drawing;
using System.Windows.Controls;
using System.Reactive.Linq;
using System.Reactive;

using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;

namespace WindowsCommon
{
	public class RxMouseAttachment
	{
		
		
		public IObservable<EventPattern<MouseButtonEventArgs>> Downs;
		public IObservable<EventPattern<MouseButtonEventArgs>> Ups;
		public IObservable<EventPattern<MouseEventArgs>> Moves;
		public IObservable<EventPattern<MouseEventArgs>> MouseDrags;
		public IObservable<DragDelta> MouseDragDeltas;
		
		public RxMouseAttachment(FrameworkElement view)
		{
			
			Downs = Observable.FromEventPattern<MouseButtonEventHandler, MouseButtonEventArgs>(h => view.MouseDown += h , h => view.MouseDown -= h );
			Ups = Observable.FromEventPattern<MouseButtonEventHandler, MouseButtonEventArgs>(h => view.MouseUp += h, h => view.MouseUp -= h);
			Moves = Observable.FromEventPattern<MouseEventHandler, MouseEventArgs>(h => view.MouseMove += h, h => view.MouseMove -= h);
		
			// Each repetition ignores moves until a press, passes moves until a release, then
			// resubscribes, so only moves made while a button is held are emitted.
			MouseDrags = Observable.Repeat(Moves.SkipUntil(Downs).TakeUntil(Ups));
			
			var dragPoints = MouseDrags.Select(d => new DragDelta() { X =(int)d.EventArgs.GetPosition(view).X, Y = (int)d.EventArgs.GetPosition(view).Y,
				Buttons = (int)((d.EventArgs.LeftButton == MouseButtonState.Pressed ? MouseDragButtons.MouseDragLeft : 0) |
						(d.EventArgs.RightButton == MouseButtonState.Pressed ? MouseDragButtons.MouseDragRight : 0 )| 
						(d.EventArgs.MiddleButton == MouseButtonState.Pressed ? MouseDragButtons.MouseDragCenter : 0)  )} );
			
			// Within each drag, Buffer(2, 1) pairs every move with the one before it: moves 1-2, 2-3
			// and so on. For points (10,5) then (14,3) the delta is X=14, Y=3, DeltaX=4, DeltaY=-2;
			// buttons come from the first move. The single move left at a drag's end is no pair.
			MouseDragDeltas = from pair in Observable.Repeat(dragPoints.TakeUntil(Ups).Buffer(2, 1).Where(pair => pair.Count == 2))
				let array = pair.ToArray()
				let p2 = new System.Windows.Point(array[0].X, array[0].Y)
				let p1 = new System.Windows.Point(array[1].X, array[1].Y)
				select new DragDelta() {
					X=(int)p1.X,Y=(int)p1.Y,DeltaX=(int)(p1.X-p2.X),DeltaY=(int)(p1.Y-p2.Y),
					Buttons=array[0].Buttons};
			
		}
		
		
	}
}
