/*
 * Loads a help document from an XPS file and exposes its title and fixed-document sequence for
 * display. Instances come only from CreateByName, which opens the name plus ".xps" through
 * App.GetStaticContentUri and uses the bare name as the title. NavigateFromHyperlink starts a
 * link's URI as a process and reports failures through the dialog service.
 */
using System;
using cymeRo;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Diagnostics.Contracts;
using System.Windows.Xps.Packaging;
using zensaNix;

namespace cymeRo.ViewModel
{
    /// <summary>
    /// Модель представления документа справки
    /// </summary>
    internal sealed class HelpDocumentViewModel : ViewModelBase
    {
        /// <summary>
        /// 标题
        /// </summary>
        private readonly string title;

        /// <summary>
        /// 文档
        /// </summary>
        private readonly FixedDocumentSequence document;

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="title"></param>
        /// <param name="document"></param>
        private HelpDocumentViewModel
            (
                string title,
                FixedDocumentSequence document
            )
        {
            this.title = title;
            this.document = document;
        }

        public static HelpDocumentViewModel CreateByName(string documentName)
        {
            FixedDocumentSequence document;
            // Opened read-only; exceptions from opening the file are not caught here, so they
            // reach the caller of CreateByName.
            XpsDocument xd = new (App.GetStaticContentUri(documentName + ".xps"),
                                        System.IO.FileAccess.Read
                                        );
            // The XpsDocument stays open so the sequence can load its pages later.
            document = xd.GetFixedDocumentSequence();
            // The title is the name without the ".xps" extension.
            return new HelpDocumentViewModel(documentName, document);
        }

        #region 公共属性 Title Document

        public string Title => title;

        public FixedDocumentSequence Document => document;

        #endregion

        // HyperLink

        public void NavigateFromHyperlink (Uri uri)
        {
            try
            {
                // Any exception from starting the process is caught below instead of propagating
                // to the view.
                System.Diagnostics.Process.Start(uri.ToString());
            }
            catch (Exception x)
            {
                // The message names the URI and includes the exception text, so the dialog shows
                // which link failed and why.
                string error = string.Format ("Cannot navigate to \"{0}\": {1}", uri, x.Message);
                IDialogService? dialogService =
                     cytaRia.ServiceLocator.GetService<IDialogService>();
                // Without a registered dialog service the failure is dropped silently; otherwise
                // the caption and message go to its MoveFile.
                if (dialogService != null)
                    dialogService.MoveFile("Won't Navigate to Url!", error);
                return;
            }
        }
    }
}
