using System;
using System.Diagnostics.Contracts;

namespace cymeRo.Base
{
    /// <summary>
    /// Base interface for wizards implementation.
    /// </summary>
    public interface IWizardView
    {
        /// <summary>
        /// Text of wizard caption.
        /// </summary>
        string Caption { get; set; }

        /// <summary>
        /// Title of wizard page.
        /// </summary>
        string Title { get; set; }

        /// <summary>
        /// Icon image name for title area.
        /// </summary>
        string TitleImageResourceName { get; set; }

        /// <summary>
        /// Title of current wizard step.
        /// </summary>
        string StepText { get; set; }

        /// <summary>
        /// Icon image name for step text.
        /// </summary>
        string StepImageResourceName { get; set; }

        /// <summary>
        /// Determines if the current step is the final one.
        /// </summary>
        /// <remarks>
        /// Setting this flag to true will cause wizard to change 'Next' button caption to 'Finish'.
        /// </remarks>
        bool IsFinalStep { get; set; }

        /// <summary>
        /// Determines if the Next button is visible.
        /// </summary>
        bool IsNextVisible { get; set; }

        /// <summary>
        /// Occurs when the user clicks 'Next' button.
        /// </summary>
        event EventHandler<EventArgs> Next;

        /// <summary>
        /// Occurs when the user clicks 'Cancel' button.
        /// </summary>
        event EventHandler<EventArgs> Cancel;
    }
}
