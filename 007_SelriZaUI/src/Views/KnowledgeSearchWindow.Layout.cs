/*
 * Builds the entire window in code: a root Grid holding the main search section plus a set of
 * overlay panels, each of which starts collapsed. Every control is created, wired to a handler
 * defined in another part of this partial class, and stored in an internal field. The controls are
 * then handed in display order to a DockPanel helper that stacks all but the last at the top and
 * lets the last fill the remaining space. No control sets a row or column, so the main section and
 * every overlay share the root's single cell, and a visible overlay covers the search view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace SelriZa.UI.Views
{
    public partial class KnowledgeSearchWindow : Window
    {
        /// <summary>
        /// Main search view: navigation buttons, the six search filters, actions on the selected
        /// result, and the results grid.
        /// </summary>
        internal Button btnCreateSolution;
        internal Button btnMySolutions;
        internal Button btnRsaGuide;
        internal Button btnIspGuide;
        internal Button btnTestPointGuide;
        internal Button btnEngRomGuide;
        internal Button btnPartCompatibility;
        internal Button btnDumpGuide;
        internal TextBox txtBrand;
        internal TextBox txtModel;
        internal TextBox txtCodename;
        internal TextBox txtSoftwareVersion;
        internal TextBox txtIssueCategory;
        internal TextBox txtKeyword;
        internal Button btnSearch;
        internal TextBlock txtSearchStatus;
        internal Button btnOpenDetail;
        internal Button btnEditSelectedSolution;
        internal DataGrid gridResults;

        /// <summary>
        /// Read-only detail view for one solution, including the feedback buttons and its image
        /// list.
        /// </summary>
        internal Grid detailOverlay;
        internal TextBlock txtDetailHeaderSummary;
        internal TextBlock txtDetailBrand;
        internal TextBlock txtDetailModel;
        internal TextBlock txtDetailCodename;
        internal TextBlock txtDetailSoftwareVersion;
        internal TextBlock txtDetailOsVersion;
        internal TextBlock txtDetailIssueCategory;
        internal TextBlock txtDetailResultStatus;
        internal TextBlock txtDetailRiskLevel;
        internal TextBlock txtDetailApprovalStatus;
        internal TextBlock txtDetailCreatedAt;
        internal TextBlock txtDetailUpdatedAt;
        internal TextBlock txtDetailIssueTitle;
        internal TextBox txtDetailIssueDescription;
        internal TextBox txtDetailSolutionDescription;
        internal TextBox txtDetailLogText;
        internal TextBlock txtDetailUsedTool;
        internal TextBlock txtDetailExtraNote;
        internal TextBlock txtFeedbackSummary;
        internal TextBlock txtFeedbackStatus;
        internal Button btnFeedbackSolved;
        internal Button btnFeedbackPartiallySolved;
        internal Button btnFeedbackNotSolved;
        internal ItemsControl listDetailImages;

        /// <summary>
        /// Create and edit form; the two ComboBoxes show each item's Text and return its Value.
        /// </summary>
        internal Grid solutionFormOverlay;
        internal TextBlock txtFormTitle;
        internal TextBlock txtFormSubtitle;
        internal TextBox txtFormBrand;
        internal TextBox txtFormModel;
        internal TextBox txtFormCodename;
        internal TextBox txtFormSoftwareVersion;
        internal TextBox txtFormOsVersion;
        internal TextBox txtFormIssueCategory;
        internal ComboBox cmbFormResultStatus;
        internal ComboBox cmbFormRiskLevel;
        internal TextBox txtFormIssueTitle;
        internal TextBox txtFormIssueDescription;
        internal TextBox txtFormSolutionDescription;
        internal TextBox txtFormLogText;
        internal TextBox txtFormUsedTool;
        internal TextBox txtFormExtraNote;
        internal Button btnAddSolutionImage;
        internal Button btnClearSolutionImages;
        internal ListBox listFormImages;
        internal TextBlock txtExistingImagesTitle;
        internal ListBox listExistingFormImages;
        internal TextBlock txtFormStatus;
        internal Button btnSaveForm;

        /// <summary>
        /// List of the user's own solutions, with refresh and edit actions.
        /// </summary>
        internal Grid mySolutionsOverlay;
        internal TextBlock txtMySolutionsTitle;
        internal TextBlock txtMySolutionsSubtitle;
        internal TextBlock txtMySolutionsStatus;
        internal Button btnRefreshMySolutions;
        internal Button btnEditMySolution;
        internal DataGrid gridMySolutions;

        /// <summary>
        /// Filter panels for the guide and archive lookups follow; each has its own filters, status
        /// line and grid.
        /// </summary>
        internal Grid rsaGuideOverlay;
        internal TextBox txtRsaModel;
        internal TextBox txtRsaCodename;
        internal TextBox txtRsaKeyword;
        internal Button btnApplyRsaFilter;
        internal Button btnRefreshRsaGuide;
        internal TextBlock txtRsaStatus;
        internal DataGrid gridRsaGuide;
        internal Button btnOpenRsaImage;

        internal Grid ispGuideOverlay;
        internal TextBox txtIspBrand;
        internal TextBox txtIspModel;
        internal TextBox txtIspKeyword;
        internal Button btnSearchIspGuide;
        internal TextBlock txtIspStatus;
        internal DataGrid gridIspGuide;
        internal Button btnOpenIspImage;

        internal Grid testPointGuideOverlay;
        internal TextBox txtTestPointBrand;
        internal TextBox txtTestPointModel;
        internal TextBox txtTestPointKeyword;
        internal Button btnSearchTestPointGuide;
        internal TextBlock txtTestPointStatus;
        internal DataGrid gridTestPointGuide;
        internal Button btnOpenTestPointImage;

        /// <summary>
        /// The archive overlays add a WrapPanel and a label for categories, plus a path line and
        /// edit, delete, copy and open actions.
        /// </summary>
        internal Grid engRomGuideOverlay;
        internal Button btnAddEngRom;
        internal WrapPanel engArchiveCategories;
        internal TextBlock txtEngRomCategory;
        internal TextBox txtEngRomBrand;
        internal TextBox txtEngRomModel;
        internal TextBox txtEngRomCodename;
        internal TextBox txtEngRomKeyword;
        internal Button btnSearchEngRom;
        internal Button btnRefreshEngRom;
        internal TextBlock txtEngRomStatus;
        internal DataGrid gridEngRomArchive;
        internal TextBlock txtEngRomArchivePath;
        internal Button btnEditEngRom;
        internal Button btnDeleteEngRom;
        internal Button btnCopyEngRomLink;
        internal Button btnOpenEngRomDrive;

        internal Grid dumpGuideOverlay;
        internal Button btnAddDump;
        internal WrapPanel dumpArchiveCategories;
        internal TextBlock txtDumpCategory;
        internal TextBox txtDumpBrand;
        internal TextBox txtDumpModel;
        internal TextBox txtDumpCodename;
        internal TextBox txtDumpMemoryType;
        internal TextBox txtDumpFileType;
        internal TextBox txtDumpKeyword;
        internal Button btnSearchDump;
        internal Button btnRefreshDump;
        internal TextBlock txtDumpStatus;
        internal DataGrid gridDumpArchive;
        internal TextBlock txtDumpArchivePath;
        internal Button btnEditDump;
        internal Button btnDeleteDump;
        internal Button btnCopyDumpLink;
        internal Button btnOpenDumpLink;

        /// <summary>
        /// Large image viewer with previous and next navigation, a counter, and zoom controls.
        /// </summary>
        internal Grid rsaImageOverlay;
        internal TextBlock txtRsaImageTitle;
        internal TextBlock txtRsaImageNote;
        internal ScrollViewer rsaImageScrollViewer;
        internal Image imgRsaLarge;
        /// <summary>
        /// Used as the image's LayoutTransform, so a scale change resizes the image's layout box
        /// and the ScrollViewer's scroll extent grows or shrinks with it.
        /// </summary>
        internal ScaleTransform rsaImageScaleTransform;
        internal Button btnPreviousRsaImage;
        internal Button btnNextRsaImage;
        internal Button btnZoomOutRsaImage;
        internal Button btnResetRsaImageZoom;
        internal Button btnZoomInRsaImage;
        internal TextBlock txtRsaImageCounter;

        /// <summary>
        /// Each control is assigned before it is passed to a section. The main section is added
        /// first, and each overlay after it, so overlays sit above it in z-order within the same
        /// cell. Content is set last, and Root_Loaded runs only once the tree is loaded.
        /// </summary>
        public void InitializeComponent()
        {
            var root = new Grid();
            root.Loaded += Root_Loaded;

            btnCreateSolution = CreateLayoutButton(BtnCreateSolution_Click);
            btnMySolutions = CreateLayoutButton(BtnMySolutions_Click);
            btnRsaGuide = CreateLayoutButton(BtnRsaGuide_Click);
            btnIspGuide = CreateLayoutButton(BtnIspGuide_Click);
            btnTestPointGuide = CreateLayoutButton(BtnTestPointGuide_Click);
            btnEngRomGuide = CreateLayoutButton(BtnEngRomGuide_Click);
            btnPartCompatibility = CreateLayoutButton(BtnPartCompatibility_Click);
            btnDumpGuide = CreateLayoutButton(BtnDumpGuide_Click);
            txtBrand = new TextBox();
            txtModel = new TextBox();
            txtCodename = new TextBox();
            txtSoftwareVersion = new TextBox();
            txtIssueCategory = new TextBox();
            txtKeyword = CreateLayoutFilterBox(TxtKeyword_KeyDown);
            btnSearch = CreateLayoutButton(BtnSearch_Click);
            txtSearchStatus = new TextBlock();
            btnOpenDetail = CreateLayoutButton(BtnOpenDetail_Click);
            btnEditSelectedSolution = CreateLayoutButton(BtnEditSelectedSolution_Click);
            gridResults = CreateLayoutGrid(ScrollableGrid_PreviewMouseWheel, GridResults_MouseDoubleClick, GridResults_SelectionChanged);

            root.Children.Add(CreateLayoutSection(
                btnCreateSolution, btnMySolutions, btnRsaGuide, btnIspGuide,
                btnTestPointGuide, btnEngRomGuide, btnPartCompatibility, btnDumpGuide,
                txtBrand, txtModel, txtCodename, txtSoftwareVersion, txtIssueCategory, txtKeyword,
                btnSearch, txtSearchStatus, btnOpenDetail, btnEditSelectedSolution,
                gridResults));

            txtDetailHeaderSummary = new TextBlock();
            var btnCloseDetail = CreateLayoutButton(BtnCloseDetail_Click);
            txtDetailBrand = new TextBlock();
            txtDetailModel = new TextBlock();
            txtDetailCodename = new TextBlock();
            txtDetailSoftwareVersion = new TextBlock();
            txtDetailOsVersion = new TextBlock();
            txtDetailIssueCategory = new TextBlock();
            txtDetailResultStatus = new TextBlock();
            txtDetailRiskLevel = new TextBlock();
            txtDetailApprovalStatus = new TextBlock();
            txtDetailCreatedAt = new TextBlock();
            txtDetailUpdatedAt = new TextBlock();
            txtDetailIssueTitle = new TextBlock();
            txtDetailIssueDescription = new TextBox();
            txtDetailSolutionDescription = new TextBox();
            txtDetailLogText = new TextBox();
            txtDetailUsedTool = new TextBlock();
            txtDetailExtraNote = new TextBlock();
            txtFeedbackSummary = new TextBlock();
            txtFeedbackStatus = new TextBlock();
            btnFeedbackSolved = CreateLayoutButton(BtnFeedbackSolved_Click);
            btnFeedbackPartiallySolved = CreateLayoutButton(BtnFeedbackPartiallySolved_Click);
            btnFeedbackNotSolved = CreateLayoutButton(BtnFeedbackNotSolved_Click);
            listDetailImages = new ItemsControl { ItemTemplate = CreateLayoutImageTemplate(null, BtnOpenSolutionImage_Click) };

            detailOverlay = CreateLayoutOverlay(
                txtDetailHeaderSummary, btnCloseDetail,
                txtDetailBrand, txtDetailModel, txtDetailCodename, txtDetailSoftwareVersion,
                txtDetailOsVersion, txtDetailIssueCategory, txtDetailResultStatus, txtDetailRiskLevel,
                txtDetailApprovalStatus, txtDetailCreatedAt, txtDetailUpdatedAt, txtDetailIssueTitle,
                txtDetailIssueDescription, txtDetailSolutionDescription, txtDetailLogText,
                txtDetailUsedTool, txtDetailExtraNote, txtFeedbackSummary, txtFeedbackStatus,
                btnFeedbackSolved, btnFeedbackPartiallySolved, btnFeedbackNotSolved,
                listDetailImages);
            root.Children.Add(detailOverlay);

            txtFormTitle = new TextBlock();
            txtFormSubtitle = new TextBlock();
            var btnCloseForm = CreateLayoutButton(BtnCloseForm_Click);
            txtFormBrand = new TextBox();
            txtFormModel = new TextBox();
            txtFormCodename = new TextBox();
            txtFormSoftwareVersion = new TextBox();
            txtFormOsVersion = new TextBox();
            txtFormIssueCategory = new TextBox();
            cmbFormResultStatus = new ComboBox { DisplayMemberPath = "Text", SelectedValuePath = "Value" };
            cmbFormRiskLevel = new ComboBox { DisplayMemberPath = "Text", SelectedValuePath = "Value" };
            txtFormIssueTitle = new TextBox();
            txtFormIssueDescription = new TextBox();
            txtFormSolutionDescription = new TextBox();
            txtFormLogText = new TextBox();
            txtFormUsedTool = new TextBox();
            txtFormExtraNote = new TextBox();
            btnAddSolutionImage = CreateLayoutButton(BtnAddSolutionImage_Click);
            btnClearSolutionImages = CreateLayoutButton(BtnClearSolutionImages_Click);
            listFormImages = new ListBox { ItemTemplate = CreateLayoutImageTemplate("DisplayName", BtnAnnotateSolutionImage_Click) };
            txtExistingImagesTitle = new TextBlock();
            listExistingFormImages = new ListBox { ItemTemplate = CreateLayoutImageTemplate("FileName", BtnDeleteExistingImage_Click) };
            txtFormStatus = new TextBlock();
            btnSaveForm = CreateLayoutButton(BtnSaveForm_Click);

            solutionFormOverlay = CreateLayoutOverlay(
                txtFormTitle, txtFormSubtitle, btnCloseForm,
                txtFormBrand, txtFormModel, txtFormCodename, txtFormSoftwareVersion,
                txtFormOsVersion, txtFormIssueCategory, cmbFormResultStatus, cmbFormRiskLevel,
                txtFormIssueTitle, txtFormIssueDescription, txtFormSolutionDescription,
                txtFormLogText, txtFormUsedTool, txtFormExtraNote,
                btnAddSolutionImage, btnClearSolutionImages, listFormImages,
                txtExistingImagesTitle, listExistingFormImages, txtFormStatus, btnSaveForm);
            root.Children.Add(solutionFormOverlay);

            txtMySolutionsTitle = new TextBlock();
            txtMySolutionsSubtitle = new TextBlock();
            var btnCloseMySolutions = CreateLayoutButton(BtnCloseMySolutions_Click);
            txtMySolutionsStatus = new TextBlock();
            btnRefreshMySolutions = CreateLayoutButton(BtnRefreshMySolutions_Click);
            btnEditMySolution = CreateLayoutButton(BtnEditMySolution_Click);
            gridMySolutions = CreateLayoutGrid(ModalScrollableGrid_PreviewMouseWheel, GridMySolutions_MouseDoubleClick, GridMySolutions_SelectionChanged);

            mySolutionsOverlay = CreateLayoutOverlay(
                txtMySolutionsTitle, txtMySolutionsSubtitle, btnCloseMySolutions,
                txtMySolutionsStatus, btnRefreshMySolutions, btnEditMySolution,
                gridMySolutions);
            root.Children.Add(mySolutionsOverlay);

            var btnCloseRsaGuide = CreateLayoutButton(BtnCloseRsaGuide_Click);
            txtRsaModel = CreateLayoutFilterBox(RsaFilter_KeyDown);
            txtRsaCodename = CreateLayoutFilterBox(RsaFilter_KeyDown);
            txtRsaKeyword = CreateLayoutFilterBox(RsaFilter_KeyDown);
            btnApplyRsaFilter = CreateLayoutButton(BtnApplyRsaFilter_Click);
            btnRefreshRsaGuide = CreateLayoutButton(BtnRefreshRsaGuide_Click);
            txtRsaStatus = new TextBlock();
            gridRsaGuide = CreateLayoutGrid(ModalScrollableGrid_PreviewMouseWheel, GridRsaGuide_MouseDoubleClick, GridRsaGuide_SelectionChanged);
            btnOpenRsaImage = CreateLayoutButton(BtnOpenRsaImage_Click);

            rsaGuideOverlay = CreateLayoutOverlay(
                btnCloseRsaGuide, txtRsaModel, txtRsaCodename, txtRsaKeyword,
                btnApplyRsaFilter, btnRefreshRsaGuide, txtRsaStatus,
                gridRsaGuide, btnOpenRsaImage);
            root.Children.Add(rsaGuideOverlay);

            var btnCloseIspGuide = CreateLayoutButton(BtnCloseIspGuide_Click);
            txtIspBrand = CreateLayoutFilterBox(IspFilter_KeyDown);
            txtIspModel = CreateLayoutFilterBox(IspFilter_KeyDown);
            txtIspKeyword = CreateLayoutFilterBox(IspFilter_KeyDown);
            btnSearchIspGuide = CreateLayoutButton(BtnSearchIspGuide_Click);
            txtIspStatus = new TextBlock();
            gridIspGuide = CreateLayoutGrid(ModalScrollableGrid_PreviewMouseWheel, GridIspGuide_MouseDoubleClick, GridIspGuide_SelectionChanged);
            btnOpenIspImage = CreateLayoutButton(BtnOpenIspImage_Click);

            ispGuideOverlay = CreateLayoutOverlay(
                btnCloseIspGuide, txtIspBrand, txtIspModel, txtIspKeyword,
                btnSearchIspGuide, txtIspStatus, gridIspGuide, btnOpenIspImage);
            root.Children.Add(ispGuideOverlay);

            var btnCloseTestPointGuide = CreateLayoutButton(BtnCloseTestPointGuide_Click);
            txtTestPointBrand = CreateLayoutFilterBox(TestPointFilter_KeyDown);
            txtTestPointModel = CreateLayoutFilterBox(TestPointFilter_KeyDown);
            txtTestPointKeyword = CreateLayoutFilterBox(TestPointFilter_KeyDown);
            btnSearchTestPointGuide = CreateLayoutButton(BtnSearchTestPointGuide_Click);
            txtTestPointStatus = new TextBlock();
            gridTestPointGuide = CreateLayoutGrid(ModalScrollableGrid_PreviewMouseWheel, GridTestPointGuide_MouseDoubleClick, GridTestPointGuide_SelectionChanged);
            btnOpenTestPointImage = CreateLayoutButton(BtnOpenTestPointImage_Click);

            testPointGuideOverlay = CreateLayoutOverlay(
                btnCloseTestPointGuide, txtTestPointBrand, txtTestPointModel, txtTestPointKeyword,
                btnSearchTestPointGuide, txtTestPointStatus, gridTestPointGuide, btnOpenTestPointImage);
            root.Children.Add(testPointGuideOverlay);

            btnAddEngRom = CreateLayoutButton(BtnAddEngRom_Click);
            var btnCloseEngRomGuide = CreateLayoutButton(BtnCloseEngRomGuide_Click);
            engArchiveCategories = new WrapPanel();
            txtEngRomCategory = new TextBlock();
            txtEngRomBrand = CreateLayoutFilterBox(EngRomFilter_KeyDown);
            txtEngRomModel = CreateLayoutFilterBox(EngRomFilter_KeyDown);
            txtEngRomCodename = CreateLayoutFilterBox(EngRomFilter_KeyDown);
            txtEngRomKeyword = CreateLayoutFilterBox(EngRomFilter_KeyDown);
            btnSearchEngRom = CreateLayoutButton(BtnSearchEngRom_Click);
            btnRefreshEngRom = CreateLayoutButton(BtnRefreshEngRom_Click);
            txtEngRomStatus = new TextBlock();
            gridEngRomArchive = CreateLayoutGrid(ModalScrollableGrid_PreviewMouseWheel, GridEngRomArchive_MouseDoubleClick, GridEngRomArchive_SelectionChanged);
            txtEngRomArchivePath = new TextBlock();
            btnEditEngRom = CreateLayoutButton(BtnEditEngRom_Click);
            btnDeleteEngRom = CreateLayoutButton(BtnDeleteEngRom_Click);
            btnCopyEngRomLink = CreateLayoutButton(BtnCopyEngRomLink_Click);
            btnOpenEngRomDrive = CreateLayoutButton(BtnOpenEngRomDrive_Click);

            engRomGuideOverlay = CreateLayoutOverlay(
                btnAddEngRom, btnCloseEngRomGuide, engArchiveCategories, txtEngRomCategory,
                txtEngRomBrand, txtEngRomModel, txtEngRomCodename, txtEngRomKeyword,
                btnSearchEngRom, btnRefreshEngRom, txtEngRomStatus, gridEngRomArchive,
                txtEngRomArchivePath, btnEditEngRom, btnDeleteEngRom, btnCopyEngRomLink,
                btnOpenEngRomDrive);
            root.Children.Add(engRomGuideOverlay);

            btnAddDump = CreateLayoutButton(BtnAddDump_Click);
            var btnCloseDumpGuide = CreateLayoutButton(BtnCloseDumpGuide_Click);
            dumpArchiveCategories = new WrapPanel();
            txtDumpCategory = new TextBlock();
            txtDumpBrand = CreateLayoutFilterBox(DumpFilter_KeyDown);
            txtDumpModel = CreateLayoutFilterBox(DumpFilter_KeyDown);
            txtDumpCodename = CreateLayoutFilterBox(DumpFilter_KeyDown);
            txtDumpMemoryType = CreateLayoutFilterBox(DumpFilter_KeyDown);
            txtDumpFileType = CreateLayoutFilterBox(DumpFilter_KeyDown);
            txtDumpKeyword = CreateLayoutFilterBox(DumpFilter_KeyDown);
            btnSearchDump = CreateLayoutButton(BtnSearchDump_Click);
            btnRefreshDump = CreateLayoutButton(BtnRefreshDump_Click);
            txtDumpStatus = new TextBlock();
            gridDumpArchive = CreateLayoutGrid(ModalScrollableGrid_PreviewMouseWheel, GridDumpArchive_MouseDoubleClick, GridDumpArchive_SelectionChanged);
            txtDumpArchivePath = new TextBlock();
            btnEditDump = CreateLayoutButton(BtnEditDump_Click);
            btnDeleteDump = CreateLayoutButton(BtnDeleteDump_Click);
            btnCopyDumpLink = CreateLayoutButton(BtnCopyDumpLink_Click);
            btnOpenDumpLink = CreateLayoutButton(BtnOpenDumpLink_Click);

            dumpGuideOverlay = CreateLayoutOverlay(
                btnAddDump, btnCloseDumpGuide, dumpArchiveCategories, txtDumpCategory,
                txtDumpBrand, txtDumpModel, txtDumpCodename, txtDumpMemoryType,
                txtDumpFileType, txtDumpKeyword, btnSearchDump, btnRefreshDump,
                txtDumpStatus, gridDumpArchive, txtDumpArchivePath, btnEditDump,
                btnDeleteDump, btnCopyDumpLink, btnOpenDumpLink);
            root.Children.Add(dumpGuideOverlay);

            txtRsaImageTitle = new TextBlock();
            txtRsaImageNote = new TextBlock();
            var btnCloseRsaImage = CreateLayoutButton(BtnCloseRsaImage_Click);
            rsaImageScaleTransform = new ScaleTransform();
            imgRsaLarge = new Image { LayoutTransform = rsaImageScaleTransform };
            rsaImageScrollViewer = new ScrollViewer { Content = imgRsaLarge, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
            rsaImageScrollViewer.PreviewMouseWheel += ImgRsaLarge_MouseWheel;
            rsaImageScrollViewer.PreviewMouseRightButtonDown += RsaImageScrollViewer_PreviewMouseRightButtonDown;
            rsaImageScrollViewer.PreviewMouseMove += RsaImageScrollViewer_PreviewMouseMove;
            rsaImageScrollViewer.PreviewMouseRightButtonUp += RsaImageScrollViewer_PreviewMouseRightButtonUp;
            rsaImageScrollViewer.MouseLeave += RsaImageScrollViewer_MouseLeave;
            btnPreviousRsaImage = CreateLayoutButton(BtnPreviousRsaImage_Click);
            btnNextRsaImage = CreateLayoutButton(BtnNextRsaImage_Click);
            btnZoomOutRsaImage = CreateLayoutButton(BtnZoomOutRsaImage_Click);
            btnResetRsaImageZoom = CreateLayoutButton(BtnResetRsaImageZoom_Click);
            btnZoomInRsaImage = CreateLayoutButton(BtnZoomInRsaImage_Click);
            txtRsaImageCounter = new TextBlock();

            rsaImageOverlay = CreateLayoutOverlay(
                txtRsaImageTitle, txtRsaImageNote, btnCloseRsaImage,
                btnPreviousRsaImage, btnNextRsaImage, btnZoomOutRsaImage,
                btnResetRsaImageZoom, btnZoomInRsaImage, txtRsaImageCounter,
                rsaImageScrollViewer);
            root.Children.Add(rsaImageOverlay);

            Content = root;
        }

        /// <summary>
        /// The button has no content or style, only the click handler.
        /// </summary>
        private static Button CreateLayoutButton(RoutedEventHandler click)
        {
            var button = new Button();
            button.Click += click;
            return button;
        }

        /// <summary>
        /// One row per image: its text, or with no text path its thumbnail, then a button. The
        /// thumbnail and the button carry the item as Tag and DataContext, which is what the image
        /// handlers read from their sender.
        /// </summary>
        private DataTemplate CreateLayoutImageTemplate(string? textPath, RoutedEventHandler click)
        {
            // Built with FrameworkElementFactory because a DataTemplate instantiates a fresh copy
            // of this tree for each item.
            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            // A null textPath selects an Image thumbnail; any other value selects a TextBlock
            // bound to that path.
            var content = new FrameworkElementFactory(textPath is null ? typeof(Image) : typeof(TextBlock));
            if (textPath is null)
            {
                // The fixed width keeps every thumbnail row the same size, whatever the image's
                // own dimensions.
                content.SetValue(FrameworkElement.WidthProperty, 120.0);
                // A Binding with no path binds the whole item, not one of its properties.
                content.SetBinding(FrameworkElement.TagProperty, new Binding());
                // No Source is bound here, so the Loaded handler receives the Image with its item
                // in Tag.
                content.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(SolutionThumbnail_Loaded));
                content.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(SolutionThumbnail_MouseLeftButtonUp));
            }
            else
            {
                // For example, "DisplayName" for newly added images and "FileName" for images
                // already stored.
                content.SetBinding(TextBlock.TextProperty, new Binding(textPath));
            }

            row.AppendChild(content);
            var button = new FrameworkElementFactory(typeof(Button));
            // The same whole-item binding lets one click handler serve every row by reading the
            // sender's Tag.
            button.SetBinding(FrameworkElement.TagProperty, new Binding());
            button.AddHandler(Button.ClickEvent, click);
            row.AppendChild(button);
            return new DataTemplate { VisualTree = row };
        }

        /// <summary>
        /// Every filter box in an overlay shares one KeyDown handler, so that handler can tell the
        /// boxes apart only by sender.
        /// </summary>
        private static TextBox CreateLayoutFilterBox(KeyEventHandler keyDown)
        {
            var textBox = new TextBox();
            textBox.KeyDown += keyDown;
            return textBox;
        }

        /// <summary>
        /// PreviewMouseWheel tunnels, so the given handler sees each wheel event before the
        /// DataGrid's own scrolling does. The main grid uses a different wheel handler from the
        /// overlay grids.
        /// </summary>
        private static DataGrid CreateLayoutGrid(
            MouseWheelEventHandler previewMouseWheel,
            MouseButtonEventHandler mouseDoubleClick,
            SelectionChangedEventHandler selectionChanged)
        {
            var grid = new DataGrid();
            grid.PreviewMouseWheel += previewMouseWheel;
            grid.MouseDoubleClick += mouseDoubleClick;
            grid.SelectionChanged += selectionChanged;
            return grid;
        }

        /// <summary>
        /// For example, with three children, the first two dock to the top in order and the third
        /// fills the remaining space. With one child, that child fills the panel. With none, the
        /// panel is empty.
        /// </summary>
        private static DockPanel CreateLayoutSection(params UIElement[] children)
        {
            var panel = new DockPanel { LastChildFill = true };
            for (int i = 0; i < children.Length; i++)
            {
                // The last child is left undocked so that LastChildFill stretches it, which is why
                // each grid is passed last or nearly last.
                if (i < children.Length - 1)
                    DockPanel.SetDock(children[i], Dock.Top);
                panel.Children.Add(children[i]);
            }
            return panel;
        }

        /// <summary>
        /// Collapsed overlays take no layout space and receive no input until their Visibility is
        /// changed.
        /// </summary>
        private static Grid CreateLayoutOverlay(params UIElement[] children)
        {
            var overlay = new Grid { Visibility = Visibility.Collapsed };
            overlay.Children.Add(CreateLayoutSection(children));
            return overlay;
        }
    }
}
