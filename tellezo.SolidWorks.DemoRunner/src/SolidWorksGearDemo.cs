/*
 * Connects a SolidWorks session to a gear-building run, reporting progress and choices through
 * ProgressWriter and taking cancellation and choice answers from RunnerControl. CheckStatus is a
 * one-shot probe that reports whether the ProgID resolves and whether a session is already
 * running. Run drives the whole build in a fixed order: connect or start SolidWorks, create a
 * part, sketch the gear profile, extrude it, ask for the bore feature and cut it, rebuild, ask for
 * the appearance and apply it, then set the view. Every COM object obtained along the way is
 * released in finally blocks. RunnerSelfTests checks parameter parsing and the profile geometry
 * without any SolidWorks session.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace _tellezo.SolidWorksDemo
{
    internal sealed class SolidWorksGearDemo
    {
        /// <summary>
        /// Source of cancellation checks and of the answers to the two interactive choices made
        /// during Run.
        /// </summary>
        private readonly RunnerControl control;
        /// <summary>
        /// May be null or blank; every use falls back to "SldWorks.Application".
        /// </summary>
        private readonly string applicationProgId;
        /// <summary>
        /// Optional; when blank, error messages use generic wording and FindInstalledPartTemplate
        /// returns no template.
        /// </summary>
        private readonly string expectedReleaseName;
        /// <summary>
        /// Optional; when blank, ValidateExecutable skips the process-path comparison.
        /// </summary>
        private readonly string expectedExecutablePath;

        /// <summary>
        /// Only control is required; the other three values may be null or blank because each use
        /// has a fallback.
        /// </summary>
        public SolidWorksGearDemo(RunnerControl control, string applicationProgId, string expectedReleaseName, string expectedExecutablePath)
        {
            if (control == null)
            {
                throw new ArgumentNullException("control");
            }

            this.control = control;
            this.applicationProgId = applicationProgId;
            this.expectedReleaseName = expectedReleaseName;
            this.expectedExecutablePath = expectedExecutablePath;
        }

        /// <summary>
        /// The first Status flag is false only when the ProgID does not resolve; the second is true
        /// only when a running session was obtained and cast. An InvalidOperationException from
        /// ValidateExecutable is not matched by the catch filter, so it propagates to the caller
        /// after the finally block releases the session.
        /// </summary>
        public static void CheckStatus(string applicationProgId, string expectedReleaseName, string expectedExecutablePath)
        {
            string progId = string.IsNullOrWhiteSpace(applicationProgId)
                ? "SldWorks.Application"
                : applicationProgId;
            Type solidWorksType;
            // Mono has no COM registrations to look up: the stand-in's application class of
            // stubs/ stands for the registered one.
            try { solidWorksType = Type.GetTypeFromProgID(progId); }
            catch (NotImplementedException) { solidWorksType = typeof(SldWorks); }
            if (solidWorksType == null)
            {
                ProgressWriter.Status(false, false, string.Empty,
                    !string.IsNullOrWhiteSpace(expectedReleaseName)
                        ? "未检测到 SolidWorks " + expectedReleaseName + "，请确认该版本已安装并至少启动一次。"
                        : "未检测到 SolidWorks，请先安装并至少启动一次。");
                return;
            }

            SldWorks application = null;
            try
            {
                // GetActiveObject throws COMException when no session is registered as running. A
                // running object that does not cast to SldWorks yields null and is reported as
                // installed but not connected.
                application = Marshal.GetActiveObject(progId) as SldWorks;
                ValidateExecutable(application, expectedExecutablePath, expectedReleaseName);
                string revision = application == null ? string.Empty : application.RevisionNumber();
                ProgressWriter.Status(true, application != null, revision,
                    application == null ? "已检测到 SolidWorks，创建齿轮时会自动启动。" : "SolidWorks 已连接，可以创建齿轮。");
            }
            // Mono has no COM, so no instance can be running there either.
            catch (Exception error) when (error is COMException || error is NotImplementedException)
            {
                ProgressWriter.Status(true, false, string.Empty, "已检测到 SolidWorks，创建齿轮时会自动启动。");
            }
            finally
            {
                ReleaseCom(application);
            }
        }

        /// <summary>
        /// The outer finally releases the model and the session whether the run finishes or not.
        /// The inner catch covers only the steps after the part exists, so it can close the
        /// unfinished document before rethrowing. The progress percentages rise from 4 to 100 in
        /// the order the steps run.
        /// </summary>
        public void Run(GearParameters parameters)
        {
            SldWorks application = null;
            ModelDoc2 model = null;
            bool finished = false;

            try
            {
                // Cancellation is checked before each stage so a cancelled run stops before
                // starting further SolidWorks work.
                ThrowIfCancelled();
                ProgressWriter.Progress("starting_runner", "本地 C# 齿轮建模组件已启动", 4);
                ProgressWriter.Progress("connecting", "正在连接 SolidWorks 进程", 9);
                application = ConnectOrStartSolidWorks();

                ThrowIfCancelled();
                ProgressWriter.Progress("checking_version", "正在检查 SolidWorks 版本与 API 能力", 15);
                ProgressWriter.Progress("creating_document", "正在初始化零件文档与 MMGS 单位", 22);
                model = CreatePart(application);
                // The title is captured now because it is the only handle the catch block below
                // uses to close the document.
                string documentTitle = model.GetTitle();

                try
                {
                    ProgressWriter.Progress("defining_parameters", "正在定义齿轮设计参数", 30);
                    ProgressWriter.Progress("calculating_reference_circles", "正在计算分度圆、基圆与齿顶圆", 39);
                    var profile = GearProfile.Create(parameters);
                    ProgressWriter.Progress("building_involute", "正在生成单齿渐开线齿廓", 49);
                    ProgressWriter.Progress("patterning_profile", "正在阵列并闭合 40 齿轮廓", 59);
                    CreateGearSketch(model, profile, parameters);
                    ProgressWriter.Progress("validating_sketch", "正在校验草图拓扑与轮廓方向", 67);

                    ThrowIfCancelled();
                    ProgressWriter.Progress("extruding", "正在拉伸齿轮主体", 76);
                    CreateExtrusion(model, parameters);

                    // The prompt is emitted first, and then the runner blocks on the control using
                    // the same key, options and default. The value returned by WaitForChoice is
                    // written back into parameters, and CreateBoreFeature reads it from there.
                    ProgressWriter.ChoiceRequired(
                        "boreFeature",
                        new[] { "keyway", "spline" },
                        parameters.BoreFeature,
                        "齿轮主体已完成，请选择中心孔连接结构。",
                        76);
                    string selectedBoreFeature = control.WaitForChoice(
                        "boreFeature",
                        new[] { "keyway", "spline" },
                        parameters.BoreFeature,
                        30);
                    parameters.SetBoreFeature(selectedBoreFeature);
                    ProgressWriter.Progress("creating_bore_feature",
                        selectedBoreFeature == "spline"
                            ? "正在切除 16 mm 中心孔与 6 齿内花键"
                            : "正在切除 16 mm 中心孔与 5 mm 平键槽",
                        83);
                    CreateBoreFeature(model, parameters);

                    ThrowIfCancelled();
                    ProgressWriter.Progress("rebuilding", "正在执行模型重建与几何检查", 89);
                    // ForceRebuild3(false) rebuilds the whole model. A false result is turned into
                    // an exception so the half-built part is closed by the catch below.
                    if (!model.ForceRebuild3(false))
                    {
                        throw new InvalidOperationException("SolidWorks 重建齿轮时返回失败。");
                    }

                    ProgressWriter.ChoiceRequired(
                        "appearance",
                        new[] { "graphite", "blue", "silver" },
                        parameters.Appearance,
                        "实体特征与重建检查已完成，请选择零件外观。",
                        89);
                    string selectedAppearance = control.WaitForChoice(
                        "appearance",
                        new[] { "graphite", "blue", "silver" },
                        parameters.Appearance,
                        30);
                    parameters.SetAppearance(selectedAppearance);
                    ProgressWriter.Progress("applying_appearance", AppearanceMessage(selectedAppearance), 95);
                    ApplyAppearance(model, selectedAppearance);

                    ThrowIfCancelled();
                    // Selections left over from sketching and cutting are cleared before switching
                    // to the isometric view and zooming to fit.
                    model.ClearSelection2(true);
                    model.ShowNamedView2(string.Empty, (int)swStandardViews_e.swIsometricView);
                    model.ViewZoomtofit2();
                    model.GraphicsRedraw2();

                    // The flag is set before the final progress message, so the part is kept even
                    // if writing that message throws.
                    finished = true;
                    ProgressWriter.Progress("complete", "执行完成，齿轮已保留在 SolidWorks 中", 100);
                }
                catch
                {
                    // The part is closed only when it was never marked finished, a session exists
                    // and a title was captured; the original exception is then rethrown unchanged.
                    if (!finished && application != null && !string.IsNullOrWhiteSpace(documentTitle))
                    {
                        application.CloseDoc(documentTitle);
                    }

                    throw;
                }
            }
            finally
            {
                ReleaseCom(model);
                ReleaseCom(application);
            }
        }

        /// <summary>
        /// A running session is reused first, and a new one is started only when none is
        /// registered. Whichever session is obtained is then made visible and checked by
        /// ValidateExecutable before it is returned.
        /// </summary>
        private SldWorks ConnectOrStartSolidWorks()
        {
            string progId = string.IsNullOrWhiteSpace(applicationProgId)
                ? "SldWorks.Application"
                : applicationProgId;
            SldWorks application = null;

            try
            {
                application = Marshal.GetActiveObject(progId) as SldWorks;
            }
            catch (COMException)
            {
                // Reaching here means no running session was found. A null type means the ProgID
                // is not registered, so nothing can be started.
                Type solidWorksType = Type.GetTypeFromProgID(progId);
                if (solidWorksType == null)
                {
                    throw new InvalidOperationException(
                        !string.IsNullOrWhiteSpace(expectedReleaseName)
                            ? "未检测到 SolidWorks " + expectedReleaseName + "，请确认该版本已安装并至少启动一次。"
                            : "未检测到 SolidWorks，请先安装并至少启动一次。");
                }

                ProgressWriter.Progress("starting_solidworks", "正在启动 SolidWorks", 8);
                // The progress value 8 falls between the 4 and 9 reported by Run, so this message
                // appears only when a new session has to be launched.
                application = Activator.CreateInstance(solidWorksType) as SldWorks;
            }
            catch (NotImplementedException)
            {
                // Mono has no COM, so no instance can be found or started: the in-process
                // stand-in of stubs/ takes the place of a running one.
                application = new SldWorks();
            }

            if (application == null)
            {
                throw new InvalidOperationException("无法创建 SolidWorks COM 会话。");
            }

            // The session is made visible, and checked against the expected executable, whether it
            // was reused or newly started; a session that fails the check is released.
            application.Visible = true;
            try
            {
                ValidateExecutable(application, expectedExecutablePath, expectedReleaseName);
            }
            catch
            {
                ReleaseCom(application);
                throw;
            }
            return application;
        }

        /// <summary>
        /// Resolves the executable of the connected process from its process ID and compares both
        /// full paths ordinally, ignoring case. For example, "C:\SW\sldworks.exe" and
        /// "c:\sw\SLDWORKS.EXE" match. When the paths differ, the message names the release if one
        /// is given and otherwise the required path.
        /// </summary>
        private static void ValidateExecutable(SldWorks application, string expectedPath, string releaseName)
        {
            if (application == null || string.IsNullOrWhiteSpace(expectedPath))
            {
                return;
            }

            int processId = application.GetProcessID();
            string actualPath = Path.GetFullPath(System.Diagnostics.Process.GetProcessById(processId).MainModule.FileName);
            string requiredPath = Path.GetFullPath(expectedPath);
            if (!actualPath.Equals(requiredPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(string.Format(
                    "请求 SolidWorks {0}，但实际连接到 {1}（PID {2}）。",
                    string.IsNullOrWhiteSpace(releaseName) ? requiredPath : releaseName,
                    actualPath,
                    processId));
            }
        }

        /// <summary>
        /// Tries three template sources in order: the user's default part template preference,
        /// GetDocumentTemplate, and then a search of the installed templates folder. Each result is
        /// accepted only if it is non-blank and the file exists on disk. Creation fails with a
        /// configuration message only when all three sources come up empty.
        /// </summary>
        private ModelDoc2 CreatePart(SldWorks application)
        {
            string templatePath = application.GetUserPreferenceStringValue(
                (int)swUserPreferenceStringValue_e.swDefaultTemplatePart);

            if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath))
            {
                templatePath = application.GetDocumentTemplate((int)swDocumentTypes_e.swDocPART, string.Empty, 0, 0, 0);
            }

            if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath))
            {
                templatePath = FindInstalledPartTemplate(expectedReleaseName);
            }

            if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath))
            {
                throw new InvalidOperationException("SolidWorks 没有可用的零件模板，请先在 SolidWorks 系统选项中配置文件位置和默认零件模板。");
            }

            var createdModel = application.NewDocument(templatePath, (int)swDwgPaperSizes_e.swDwgPaperAsize, 0, 0) as ModelDoc2;
            if (createdModel == null)
            {
                throw new InvalidOperationException("SolidWorks 未能新建零件文档。");
            }

            return createdModel;
        }

        /// <summary>
        /// Looks under the common application data folder in SOLIDWORKS\SOLIDWORKS
        /// &lt;release&gt;\templates; for a release name "X" this is ...\SOLIDWORKS\SOLIDWORKS
        /// X\templates. An empty string means no template was found, which CreatePart treats as a
        /// failure.
        /// </summary>
        private static string FindInstalledPartTemplate(string releaseName)
        {
            if (string.IsNullOrWhiteSpace(releaseName))
            {
                return string.Empty;
            }

            string templatesDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "SOLIDWORKS",
                "SOLIDWORKS " + releaseName,
                "templates");
            if (!Directory.Exists(templatesDirectory))
            {
                return string.Empty;
            }

            string[] preferredNames =
            {
                "gb_part.prtdot",
                "Part.prtdot",
                "part.prtdot",
                "零件.prtdot"
            };
            // The named templates are tried in array order, so "gb_part.prtdot" wins whenever it
            // is present.
            foreach (string preferredName in preferredNames)
            {
                string preferredPath = Path.Combine(templatesDirectory, preferredName);
                if (File.Exists(preferredPath))
                {
                    return preferredPath;
                }
            }

            // If none of the preferred names exist, any top-level .prtdot file is used. The first
            // entry returned by GetFiles is taken, and that order is not guaranteed to be
            // alphabetical.
            string[] templates = Directory.GetFiles(templatesDirectory, "*.prtdot", SearchOption.TopDirectoryOnly);
            return templates.Length > 0 ? templates[0] : string.Empty;
        }

        /// <summary>
        /// The sketch must sit on the front plane. The single gear contour is wrapped in a
        /// one-element list because SketchContourWriter takes a list of contours. Its progress is
        /// reported within 59 to 66, and cancellation is checked through the callback.
        /// </summary>
        private void CreateGearSketch(ModelDoc2 model, System.Collections.Generic.List<Point2> profile, GearParameters parameters)
        {
            if (!SelectFrontPlane(model))
            {
                throw new InvalidOperationException("无法选择前视基准面，请检查 SolidWorks 零件模板。");
            }

            SketchContourWriter.Create(model, new System.Collections.Generic.List<System.Collections.Generic.List<Point2>> { profile },
                "齿轮轮廓", "patterning_profile", 59, 66, ThrowIfCancelled);
        }

        /// <summary>
        /// Tries the English plane name and then the localized one, so templates in either language
        /// work. The selection is cleared before each attempt, and Append is false so only the
        /// plane ends up selected.
        /// </summary>
        private static bool SelectFrontPlane(ModelDoc2 model)
        {
            string[] names = { "Front Plane", "前视基准面" };
            foreach (string name in names)
            {
                model.ClearSelection2(true);
                if (model.Extension.SelectByID2(name, "PLANE", 0, 0, 0, false, 0, null, 0))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Extrudes the active sketch blind to the part thickness. The thickness is divided by 1000
        /// because the SolidWorks API works in metres, so the default 12 mm becomes 0.012. The
        /// feature and the FeatureManager are both released in finally, even when creation fails.
        /// </summary>
        private static void CreateExtrusion(ModelDoc2 model, GearParameters parameters)
        {
            FeatureManager featureManager = model.FeatureManager;
            Feature feature = null;
            try
            {
                feature = featureManager.FeatureExtrusion3(
                    true,
                    false,
                    false,
                    (int)swEndConditions_e.swEndCondBlind,
                    (int)swEndConditions_e.swEndCondBlind,
                    parameters.ThicknessMm / 1000.0,
                    0,
                    false,
                    false,
                    false,
                    false,
                    0,
                    0,
                    false,
                    false,
                    false,
                    false,
                    true,
                    true,
                    true,
                    (int)swStartConditions_e.swStartSketchPlane,
                    0,
                    false);
                if (feature == null)
                {
                    throw new InvalidOperationException("SolidWorks 未能创建齿轮拉伸特征。");
                }

                // The feature is renamed only after the null check, so a failed extrusion never
                // reaches this assignment.
                feature.Name = "Nova_齿轮主体";
            }
            finally
            {
                ReleaseCom(feature);
                ReleaseCom(featureManager);
            }
        }

        /// <summary>
        /// The bore sketch is placed on the same front plane as the gear sketch, and its progress
        /// is reported within 83 to 88. The cut runs through all material in both directions, so
        /// the result does not depend on where the sketch sits within the part's thickness.
        /// </summary>
        private void CreateBoreFeature(ModelDoc2 model, GearParameters parameters)
        {
            if (!SelectFrontPlane(model))
            {
                throw new InvalidOperationException("无法选择前视基准面创建轴孔连接特征。");
            }

            var profiles = BoreFeatureProfile.Create(parameters);
            SketchContourWriter.Create(model, profiles, "轴孔连接轮廓", "creating_bore_feature", 83, 88,
                ThrowIfCancelled);

            FeatureManager featureManager = model.FeatureManager;
            Feature cut = null;
            try
            {
                cut = featureManager.FeatureCut4(
                    true, false, true,
                    (int)swEndConditions_e.swEndCondThroughAll,
                    (int)swEndConditions_e.swEndCondThroughAll,
                    parameters.ThicknessMm / 1000.0,
                    parameters.ThicknessMm / 1000.0,
                    false, false, false, false,
                    0, 0, false, false, false, false,
                    false, true, true, false, false, false,
                    (int)swStartConditions_e.swStartSketchPlane, 0, false, false);
                if (cut == null)
                {
                    // Any BoreFeature value other than "spline" gets the keyway wording; the same
                    // rule picks the feature name below.
                    throw new InvalidOperationException(parameters.BoreFeature == "spline"
                        ? "SolidWorks 未能创建中心孔内花键。"
                        : "SolidWorks 未能创建中心孔平键槽。");
                }

                cut.Name = parameters.BoreFeature == "spline" ? "Nova_六齿内花键" : "Nova_平键槽";
            }
            finally
            {
                ReleaseCom(cut);
                ReleaseCom(featureManager);
            }
        }

        /// <summary>
        /// Any value other than "blue" or "silver" falls through to the graphite set, matching
        /// AppearanceMessage.
        /// </summary>
        private static void ApplyAppearance(ModelDoc2 model, string appearance)
        {
            double[] values;
            if (appearance == "blue")
            {
                values = new[] { 0.035, 0.200, 0.520, 1.0, 0.58, 0.52, 0.34, 0.0, 0.0 };
            }
            else if (appearance == "silver")
            {
                values = new[] { 0.560, 0.600, 0.640, 1.0, 0.62, 0.72, 0.24, 0.0, 0.0 };
            }
            else
            {
                values = new[] { 0.025, 0.028, 0.035, 1.0, 0.55, 0.45, 0.35, 0.0, 0.0 };
            }

            // The values are read back after writing, and the write counts as failed if fewer than
            // three entries return or any of the first three differs by more than 0.01. Entries
            // from the fourth onward are not compared.
            model.MaterialPropertyValues = values;
            var read = model.MaterialPropertyValues as double[];
            if (read == null || read.Length < 3
                || Math.Abs(read[0] - values[0]) > 0.01
                || Math.Abs(read[1] - values[1]) > 0.01
                || Math.Abs(read[2] - values[2]) > 0.01)
            {
                throw new InvalidOperationException("SolidWorks 未能应用所选零件外观。");
            }
        }

        private static string AppearanceMessage(string appearance)
        {
            if (appearance == "blue") return "正在应用标准工业蓝零件外观";
            if (appearance == "silver") return "正在应用半光泽金属银零件外观";
            return "正在应用低反射石墨黑零件外观";
        }

        /// <summary>
        /// Passed as a callback to SketchContourWriter so cancellation is also checked while long
        /// contours are being written.
        /// </summary>
        private void ThrowIfCancelled()
        {
            control.ThrowIfCancelled();
        }

        /// <summary>
        /// Null values and objects that are not COM objects are ignored. FinalReleaseComObject
        /// drops every reference the runtime callable wrapper holds. InvalidComObjectException,
        /// which is raised when the wrapper is already detached from its COM object, is swallowed,
        /// so releasing twice in nested finally blocks does not throw.
        /// </summary>
        private static void ReleaseCom(object value)
        {
            if (value != null && Marshal.IsComObject(value))
            {
                try
                {
                    Marshal.FinalReleaseComObject(value);
                }
                catch (InvalidComObjectException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Checks parsing defaults, profile geometry, bore profiles and input rejection without
    /// touching SolidWorks. The first failed check throws InvalidOperationException with its
    /// message. The self_test record is written only when every check passes.
    /// </summary>
    internal static class RunnerSelfTests
    {
        public static void Run()
        {
            var defaults = GearParameters.Parse(new string[0]);
            Assert(defaults.Teeth == 40, "默认齿数错误。");
            Assert(Math.Abs(defaults.ModuleMm - 2.0) < 1e-9, "默认模数错误。");
            Assert(Math.Abs(defaults.ThicknessMm - 12.0) < 1e-9, "默认厚度错误。");
            Assert(Math.Abs(defaults.BoreDiameterMm - 16.0) < 1e-9, "默认孔径错误。");
            Assert(defaults.BoreFeature == "keyway", "默认轴孔结构错误。");
            Assert(defaults.Appearance == "graphite", "默认外观错误。");

            var profile = GearProfile.Create(defaults);
            // For the default 40 teeth, the point count must be above 320 and at most 400.
            Assert(profile.Count > defaults.Teeth * 8, "默认齿轮轮廓点数不足。");
            Assert(profile.Count <= defaults.Teeth * 10, "默认齿轮轮廓点数过多，会拖慢旧版 SolidWorks。");
            Assert(NoAdjacentDuplicates(profile), "齿轮轮廓包含重复相邻点。");
            Assert(AllFinite(profile), "齿轮轮廓包含非有限坐标。");

            // Radii are in metres. Pitch radius = 2 × 40 / 2000 = 0.04, tip = 0.04 + 0.002 =
            // 0.042, and root = 0.04 − 1.25 × 0.002 = 0.0375.
            double pitchRadius = defaults.ModuleMm * defaults.Teeth / 2000.0;
            double expectedTip = pitchRadius + defaults.ModuleMm / 1000.0;
            double expectedRoot = pitchRadius - 1.25 * defaults.ModuleMm / 1000.0;
            AssertNear(MinimumRadius(profile), expectedRoot, 1e-12, "齿根圆半径不符合公式。");
            AssertNear(MaximumRadius(profile), expectedTip, 1e-12, "齿顶圆半径不符合公式。");
            // Rotating any point by one tooth pitch (2π/40) must land on the point 10 entries
            // later, wrapping around the list. This requires each tooth to occupy exactly 10
            // consecutive points.
            Assert(HasRotationalPeriod(profile, 10, 2.0 * Math.PI / defaults.Teeth),
                "完整齿廓不满足按齿距旋转重复。");

            var defaultKeyway = BoreFeatureProfile.Create(defaults);
            Assert(defaultKeyway.Count == 1 && defaultKeyway[0].Count > 40, "平键槽复合孔轮廓错误。");
            Assert(NoAdjacentDuplicates(defaultKeyway[0]), "平键槽复合孔包含重复相邻点。");

            var custom = GearParameters.Parse(new[]
            {
                "--teeth", "24",
                "--module-mm", "1.5",
                "--thickness-mm", "8",
                "--bore-mm", "8",
                "--bore-feature", "spline",
                "--appearance", "blue"
            });
            Assert(custom.Teeth == 24, "自定义齿数未解析。");
            Assert(custom.BoreFeature == "spline", "花键槽参数未解析。");
            Assert(custom.Appearance == "blue", "外观参数未解析。");
            Assert(GearProfile.Create(custom).Count > 200, "自定义齿轮轮廓不完整。");
            var customSpline = BoreFeatureProfile.Create(custom);
            Assert(customSpline.Count == 1 && customSpline[0].Count > 40, "内花键复合孔轮廓错误。");
            Assert(NoAdjacentDuplicates(customSpline[0]), "内花键复合孔包含重复相邻点。");

            // Each case must make Parse throw an ArgumentException or a subclass of it. Any other
            // exception type escapes the self-test unchanged.
            AssertThrows(new[] { "--teeth", "8" }, "非法齿数未拒绝。");
            // Combines a small gear (12 teeth, module 0.5) with a 50 mm bore, a set of values that
            // must be rejected.
            AssertThrows(new[] { "--teeth", "12", "--module-mm", "0.5", "--bore-mm", "50" }, "非法孔径未拒绝。");
            AssertThrows(new[] { "--bore-feature", "hex" }, "非法轴孔结构未拒绝。");
            AssertThrows(new[] { "--appearance", "red" }, "非法外观未拒绝。");
            ProgressWriter.Write(new System.Collections.Generic.Dictionary<string, object>
            {
                { "type", "self_test" },
                { "success", true },
                { "message", "Gear DemoRunner self-test passed." }
            });
        }

        /// <summary>
        /// Treats the list as a closed loop, so the last point is also compared with the first. An
        /// empty list passes, while a single point fails because it is compared with itself.
        /// </summary>
        private static bool NoAdjacentDuplicates(System.Collections.Generic.List<Point2> points)
        {
            for (int index = 0; index < points.Count; index++)
            {
                Point2 current = points[index];
                Point2 next = points[(index + 1) % points.Count];
                double dx = current.X - next.X;
                double dy = current.Y - next.Y;
                if (Math.Sqrt(dx * dx + dy * dy) < 1e-12)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool AllFinite(System.Collections.Generic.List<Point2> points)
        {
            for (int index = 0; index < points.Count; index++)
            {
                if (double.IsNaN(points[index].X) || double.IsInfinity(points[index].X)
                    || double.IsNaN(points[index].Y) || double.IsInfinity(points[index].Y))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// An empty list yields double.MaxValue, which fails the root-radius check instead of
        /// passing silently.
        /// </summary>
        private static double MinimumRadius(System.Collections.Generic.List<Point2> points)
        {
            double minimum = double.MaxValue;
            for (int index = 0; index < points.Count; index++)
            {
                minimum = Math.Min(minimum, Radius(points[index]));
            }

            return minimum;
        }

        /// <summary>
        /// Starting from 0 means an empty list yields 0, which also fails the tip-radius check.
        /// </summary>
        private static double MaximumRadius(System.Collections.Generic.List<Point2> points)
        {
            double maximum = 0.0;
            for (int index = 0; index < points.Count; index++)
            {
                maximum = Math.Max(maximum, Radius(points[index]));
            }

            return maximum;
        }

        private static double Radius(Point2 point)
        {
            return Math.Sqrt(point.X * point.X + point.Y * point.Y);
        }

        /// <summary>
        /// Returns false for an empty list or for a count that is not a multiple of the stride,
        /// before any rotation is tested. Each point is rotated counter-clockwise by the angle and
        /// must match the point one stride ahead to within 1e-12 in each coordinate.
        /// </summary>
        private static bool HasRotationalPeriod(System.Collections.Generic.List<Point2> points, int pointStride, double angle)
        {
            if (points.Count == 0 || points.Count % pointStride != 0)
            {
                return false;
            }

            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            for (int index = 0; index < points.Count; index++)
            {
                Point2 point = points[index];
                Point2 rotated = new Point2(point.X * cos - point.Y * sin, point.X * sin + point.Y * cos);
                Point2 next = points[(index + pointStride) % points.Count];
                if (Math.Abs(rotated.X - next.X) > 1e-12 || Math.Abs(rotated.Y - next.Y) > 1e-12)
                {
                    return false;
                }
            }

            return true;
        }

        private static void AssertNear(double actual, double expected, double tolerance, string message)
        {
            if (Math.Abs(actual - expected) > tolerance)
            {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Only a successful parse falls through to the failure, so valid arguments passed here are
        /// reported as a missing rejection.
        /// </summary>
        private static void AssertThrows(string[] args, string message)
        {
            try
            {
                GearParameters.Parse(args);
            }
            catch (ArgumentException)
            {
                return;
            }

            throw new InvalidOperationException(message);
        }

        private static void Assert(bool value, string message)
        {
            if (!value)
            {
                throw new InvalidOperationException(message);
            }
        }
    }
}
