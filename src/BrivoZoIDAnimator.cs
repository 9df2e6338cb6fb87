using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui;
using System.Timers;
using System.Linq; // برای Cast و ToList
using Result = System.ValueTuple<Microsoft.Maui.Graphics.Point, Microsoft.Maui.Graphics.Point>;

namespace BrivoZo
{
    public class BrivoZoIDAnimator
    {
        // فیلدهای پایدار (stateful) - حالا در کلاس قرار دارند و در طول انیمیشن حفظ می‌شوند
        private System.Timers.Timer animationTimer;
        private Label flyingLabel;
        private Point startPoint;
        private Point endPoint;
        private int currentStep;
        const int ANIMATION_INTERVAL = 20;
        private ContentPage parentPage;
        private Entry targetTextBox;
        private string idValue;
        private CollectionView theCollectionView;
        private int selectedIndex;

        public async void AnimateIdTransfer(
            int scroll_y,
            CollectionView collectionView,
            Entry textBox,
            int _selectedIndex,
            ContentPage page)
        {
            selectedIndex = _selectedIndex;
            // Bails out on a negative or out-of-range index before any state changes, so nothing
            // is added to the page and the list stays enabled.
            if (selectedIndex < 0 || selectedIndex >= collectionView.ItemsSource.Cast<object>().Count())
                return;

            theCollectionView = collectionView;
            // The cast assumes every item in ItemsSource is a LorbeniaIdEntry; any other item type
            // throws here.
            var selectedItem = (collectionView.ItemsSource.Cast<LorbeniaIdEntry>())
                                        .ElementAt(selectedIndex);
            idValue = BrivoZo_Utils.SeparateIn4Digits(selectedItem.Id);
            targetTextBox = textBox;
            parentPage = page;

            // محاسبه مسیر انیمیشن
            var (start, end) = await GetAnimationPoints(scroll_y, collectionView, textBox, selectedIndex);
            startPoint = start;
            endPoint = end;

            // ایجاد Label پرنده روی UI
            flyingLabel = new Label
            {
                Text = idValue,
                FontSize = 16,
                BackgroundColor = Color.FromArgb("#FFFFE0"),
                TextColor = Colors.Black,
                Padding = new Thickness(12, 8),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };

            if (parentPage.Content is Layout mainLayout)
            {
                mainLayout.Children.Add(flyingLabel);
                flyingLabel.ZIndex = 9999;  // تضمین overlay بودن
            }

            // The list stays disabled until the final timer tick, which blocks a second selection
            // from starting another animation over these same fields.
            theCollectionView.IsEnabled = false;
            currentStep = 0;

            // تنظیم تعداد گام‌ها بر اساس اندیس آیتم
            // ایجاد و راه‌اندازی تایمر انیمیشن
            stepCount = 30+selectedIndex*2;
            animationTimer = new System.Timers.Timer(ANIMATION_INTERVAL);
            animationTimer.Elapsed += AnimateStep;
            animationTimer.AutoReset = true;
            animationTimer.Start();
        }

        private async Task<Result> GetAnimationPoints(
            int scroll_y,
            CollectionView collectionView,
            Entry textBox,
            int selectedIndex)
        {
            // 1. نقطه شروع (سمت چپ، هم‌تراز آیتم انتخاب‌شده)
            double startX = 50;
            // The start Y is estimated from a fixed offset and row height, not measured, e.g.
            // index 3 gives 400 + 45 = 445 before scroll_y is subtracted.
            double startY = CalculateItemYPosition(selectedIndex)-scroll_y;
            // 2. نقطه پایان (جعبه متن)

            var bounds = textBox.GetAbsolutePosition();


            double endX = bounds.X;
            // Subtracting scroll_y here too keeps both ends of the path in the same scrolled
            // frame.
            double endY = bounds.Y-scroll_y;


            return new Result(new Point(startX, startY), new Point(endX, endY));
        }
            
            
                // محاسبه Y موقعیت آیتم در لیست
        private double CalculateItemYPosition(int index)
        {
                const double ItemHeight = 15;
                return 400 + (index * ItemHeight);
            
        }

        int stepCount = 20;
        private void AnimateStep(object sender, ElapsedEventArgs e)
        {
           

            // Runs on a timer thread, and the UI work below is queued, so each tick takes its own
            // step atomically and the queued block reads only that value.
            int step = Interlocked.Increment(ref currentStep);

            // BeginInvokeOnMainThread برای UI-safely
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // After the last step the label is removed, the full ID is written into the box
                // and the list is enabled again.
                if (step > stepCount)
                {
                    animationTimer?.Stop();
                    animationTimer?.Dispose();
                    if (parentPage?.Content is Layout main)
                    {
                        main.Children.Remove(flyingLabel);
                    }
                    if (targetTextBox != null)
                        targetTextBox.Text = idValue;

                    if (theCollectionView != null)
                        theCollectionView.IsEnabled = true;

                    return;
                }

                // t از 0 تا 1
                double t = step / (double)stepCount;

                // ارتفاع پارابولا
                double gravity = 10;
                // The arc is 0 at t=0 and at t=1, so the label starts and lands on the straight
                // path; its height grows with the item index.
                double arcHeight = (selectedIndex+5) * gravity * t * Math.Pow(1 - t, 2.0 / 3.0);

                // --- محاسبه مکان‌های X و Y ---
                // The extra 20 and 5 shift the landing point slightly right and down of the box's
                // corner.
                var x = startPoint.X + (endPoint.X - startPoint.X+20) * t;
                var y = startPoint.Y + (endPoint.Y - startPoint.Y+5) * t - arcHeight ;

                // اعمال به UI
                if (flyingLabel != null)
                {
                    flyingLabel.TranslationX = x;
                    flyingLabel.TranslationY = y;

                    // کاهش شفافیت به تدریج
                    int toAlpha = (int)(255 - (255 - 30) * t);
                    toAlpha = Math.Max(10, toAlpha);
                    flyingLabel.Opacity = toAlpha / 255.0;
                }
            });
        }
    }
}
