/*
 * Builds a 50 × 25 × 50 mm box part in a visible SolidWorks session, saves and checks it, writes
 * validation views, then zooms the active model to fit.
 */
using System;
using System.IO;
using CymeNia.SolidWorks.Automation;    // SwConnect, SolidWorksSession, SwPart, SwReview
using SldWorks                 = SolidWorks.Interop.sldworks;

static class Program
{
    [STAThread]
    static int Main()
    {
        string rawOutputDir = Environment.GetEnvironmentVariable("CYMENIA_OUTPUT_DIR");
        // Falls back to the current directory when the variable is unset or blank, and GetFullPath
        // makes a relative value absolute.
        string outputDir = Path.GetFullPath(string.IsNullOrWhiteSpace(rawOutputDir)
            ? Environment.CurrentDirectory
            : rawOutputDir);
        Directory.CreateDirectory(outputDir);
        string savePath = Path.Combine(outputDir, "cube-50mm.SLDPRT");

        using (SolidWorksSession session = SwConnect.Connect(visible: true))
        {
            object feature = SwPart.CreateBasicPart(
                session, "box",
                widthMm: 50, heightMm: 25,
                depthMm: 50,
                outputPath: savePath,
                templatePath: null);
            // Exit code 1 means no feature or a missing or empty file, 2 means box inspection
            // returned null, and 0 means every check passed.
            if (feature == null || !File.Exists(savePath)) return 1;
            if (new FileInfo(savePath).Length == 0) return 1;
            if (SwPart.InspectPartBox(session) == null) return 2;

            SwReview.CreateModelValidationViews(session, outputDir, "cube-50mm");

            SldWorks.ModelDoc2 model = session.ActiveDocumentRequired();
            session.ActivateDocument(model);
            model.ClearSelection2(true);
            model.ViewZoomtofit2();
            model.GraphicsRedraw2();
        }
        return 0;
    }
}
