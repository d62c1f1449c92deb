/*
 * Chooses between two settable templates for VideoPanelScreen items. Screens whose primary channel
 * is a GyroVideoChannel get the gyro template, and all other screens get the ordinary video
 * template. Items that are not VideoPanelScreen, null included, fall back to the base selector.
 */
using System.Windows;
using System.Windows.Controls;
using zensaNix;
using cymeRo.ViewModel;
using zensaNix.VideoPanel;

namespace cymeRo.View
{
    /// <summary>
    ///视频视图工具
    /// </summary>
    internal class VideoScreenTemplateSelector : System.Windows.Controls.DataTemplateSelector
    {
        /// <summary>
        /// 视频时间线内的屏幕的模板资源
        /// </summary>
        private DataTemplate? videoScreenTemplate;

        /// <summary>
        /// 视频时间线内的陀螺仪屏幕的模板资源
        /// </summary>
        private DataTemplate? gyroScreenTemplate;


        #region 公共属性


        /// <summary>
        /// 视频时间线内的屏幕的模板资源
        /// </summary>
        /// <value>The video screen template.</value>
        public DataTemplate? VideoScreenTemplate
        {
            get => videoScreenTemplate;
            set => videoScreenTemplate = value;
        }

        /// <summary>
        /// 视频时间线内的陀螺仪屏幕的模板资源
        /// </summary>
        /// <value>The gyro screen template.</value>
        public DataTemplate? GyroScreenTemplate
        {
            get => gyroScreenTemplate;
            set => gyroScreenTemplate = value;
        }

        #endregion

        public override DataTemplate? SelectTemplate(
            object? item,
            DependencyObject container
        )
        {
            VideoPanelScreen? elementModel = item as VideoPanelScreen;
            // The loop returns on its first pass, so it works as a null check on the cast.
            while (elementModel != null)
            {
                // A null PrimaryChannel is not a GyroVideoChannel either, so such a screen gets
                // VideoScreenTemplate.
                if (elementModel.PrimaryChannel is not GyroVideoChannel)
                {
                    // Either template property may be unset, and then null is returned here.
                    return VideoScreenTemplate;
                }
                return GyroScreenTemplate;
            }
           
            return base.SelectTemplate (item, container);
        }
    }
}
