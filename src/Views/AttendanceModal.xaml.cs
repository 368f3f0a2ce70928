/*
 * Captures a handwritten signature: pan gestures add points to a PathF that the nested drawable
 * holds by reference and redraws each time SignatureView is invalidated. The StartInteraction
 * touch point anchors the pan offsets, and a clear request from the view model swaps in a fresh
 * path and drawable.
 */
using CharitySync.Data.Entities;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CharitySync.Views
{
    public partial class AttendanceModal : ContentPage
    {
        private readonly AttendanceModalViewModel _viewModel;
        /// <summary>
        /// The current SignatureDrawable keeps this same instance, so replacing it needs a new
        /// drawable too, as ClearSignature does.
        /// </summary>
        private PathF _path = new PathF();
        private PointF _panStart;

        public AttendanceModal(AttendanceModalViewModel vm)
        {
            InitializeComponent();
            BindingContext = vm;
            _viewModel = vm;
            _viewModel.ClearSignatureRequested += ClearSignature;

            // Initialize the signature drawable
            SignatureView.Drawable = new SignatureDrawable(_path);

            // Gesture
            SignatureView.StartInteraction += OnStartInteraction;
            var pan = new PanGestureRecognizer();
            pan.PanUpdated += OnPanUpdated;
            SignatureView.GestureRecognizers.Add(pan);
        }

        /// <summary>
        /// Cleans up resources when the page disappears.
        /// </summary>
        protected override void OnDisappearing()
        {
            // Unsubscribes here so the view model stops calling into this page after it leaves.
            _viewModel.ClearSignatureRequested -= ClearSignature;
            base.OnDisappearing();
        }

        private void ClearSignature()
        {
            _path = new PathF();
            SignatureView.Drawable = new SignatureDrawable(_path);
            SignatureView.Invalidate();
        }

        private void OnStartInteraction(object sender, TouchEventArgs e)
        {
            // Only the first touch is kept, e.g. touch-down (10,20) with TotalX 5 and TotalY -3
            // gives the point (15,17).
            _panStart = e.Touches[0];
        }

        private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            // TotalX and TotalY are offsets from where the current pan began, so the touch-down point is added.
            var x = _panStart.X + (float)e.TotalX;
            var y = _panStart.Y + (float)e.TotalY;

            // Started begins a separate stroke rather than joining the last one, while Completed
            // adds no point but still redraws.
            if (e.StatusType == GestureStatus.Started)
                _path.MoveTo(x, y);
            else if (e.StatusType == GestureStatus.Running)
                _path.LineTo(x, y);

            SignatureView.Invalidate();
        }

        public class SignatureDrawable : IDrawable
        {
            private readonly PathF _path;

            public SignatureDrawable(PathF path)
            {
                _path = path;
            }

            public void Draw(ICanvas canvas, RectF dirtyRect)
            {
                canvas.StrokeColor = Colors.Black;
                canvas.StrokeSize = 2;
                canvas.DrawPath(_path);
            }
        }
    }
}
