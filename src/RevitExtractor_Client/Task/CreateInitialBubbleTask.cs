/*
 * Builds the list of 2D and 3D views to publish for the open Revit document, reports it with
 * output paths as the initial bubble information, then waits for bubble.json to appear in the
 * output directory. Run creates the root folder, reads the document identities, and inside one
 * transaction clears Context.ViewsInformation and refills it: first the requested or default 3D
 * views, then 2D views and sheets, then one master 3D view per phase. The entries are then split
 * by type, serialized with a thumbnail path and database paths into a status message, and the task
 * polls for bubble.json under a timeout bomb. Two lazily built caches, 3D view names and phase
 * filters, are shared by the helpers that create views and filters, so new names do not collide
 * with existing ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Autodesk.RevitExtractor.ToolkitUtility;
using Autodesk.ExtractorUtility;
using Autodesk.Revit.DB;
using Autodesk.Revit.Addin.ExportViewSelector;
using Autodesk.RevitExtractor.Data;
using RVT2LMV;

using Transform = Autodesk.Revit.DB.Transform;
using ExtractorToolkitInterop;
using System.Threading;

namespace Autodesk.RevitExtractor.Task
{
	internal class CreateInitialBubbleTask : AbstractTask
	{
		#region Private constants

		/// <summary>
		/// Preview image default filename.
		/// </summary>
		private const string PreviewImageFileName = "preview.png";

		#endregion

		#region Private fields

		/// <summary>
		/// Names of existing 3D views.
		/// </summary>
		private readonly Lazy<HashSet<string>> m_3dViewNameList;

		/// <summary>
		/// Phase filters defined or available in the current Revit document
		/// </summary>
		private readonly Lazy<HashSet<PhaseFilter>> m_PhaseFilterList;
		#endregion

		#region Constructor

		/// <summary>
		/// Both caches are built only on first Value access, which happens inside the transaction
		/// opened by Run, not when the task is constructed.
		/// </summary>
		public CreateInitialBubbleTask( TaskContext context )
			: base( context, "Create initial bubble json file." )
		{
			this.m_3dViewNameList = new Lazy<HashSet<string>>( Cache3DViewName );
			this.m_PhaseFilterList = new Lazy<HashSet<PhaseFilter>>( CachePhaseFilter );
		}
		#endregion

		#region Public methods

		/// <summary>
		/// Check switch for CreateInitialBubbleTask.
		/// </summary>
		/// <returns>true always</returns>
		public override bool IsEnabled()
		{
			return true;
		}
		#endregion Public methods

		#region Private methods


		/// <summary>
		/// Generates the thumbnail.
		/// </summary>
		/// <returns>Path of thumbnail generated.</returns>
		private string GenerateModelThumbnail()
		{

			// The thumbnail always goes to preview.png directly under Folders.Root. Run creates
			// that folder before this method is called.
			string thumbnailImagePath = Path.Combine(Folders.Root, PreviewImageFileName);
			bool result = false;

			try
			{
				// Success is judged by whether the file exists afterwards, not by the call
				// returning normally.
				RevitThumbnailExtractionUtils.ExtractThumbnailFromRvtFile(Context.Options.RvtPath, thumbnailImagePath);
				result = File.Exists(thumbnailImagePath);
			}
			catch(Exception ex)
			{
				// A failed extraction is only logged, so the view-based fallback below can still
				// run.
				Log.Warn("Failed to extract the thumbnail from the Revit file.", ex);
			}

			//Create a thumbnail from view if no thumbnail extracted from the rvt file.
			if (!result)
			{
				// Takes the first 2D or 3D entry in list order. ListAllViewsForPublish adds 3D
				// views before 2D views, so a 3D view is chosen whenever one was listed. The
				// FilePath is redirected on the Clone() result before rendering.
				var gni = Context.ViewsInformation.FirstOrDefault(gni => gni is View2DInformation || gni is View3DInformation)?.Clone();
				if (gni != null)
				{

					gni.FilePath = thumbnailImagePath;
					this.GenerateThumbnail(gni);
					result = true;
				}
			}

			if (!result)
			{
				// An empty string means no thumbnail. Run reports it as modelThumbnailPath.
				return string.Empty;
			}
			return thumbnailImagePath;
		}

		/// <summary>
		/// Setups available 2D and 3D views
		/// </summary>
		private void ListAllViewsForPublish()
		{
			// Clearing first stops earlier entries from being duplicated. The order fixes the list
			// layout: user-selected 3D views, then 2D views and sheets, then master views last.
			this.Context.ViewsInformation.Clear();
			this.GenerateUserSelectedViews();
			this.GenerateMasterViews();
		}
		/// <summary>
		/// Chooses the 3D views in one of two ways. If IndexJSON carries either selected-ID list,
		/// only the listed 3D IDs are used. Otherwise the export view option data decides: either
		/// the "{3D}" default view, which is created if missing, or each selected view that is a
		/// View3D. In every case 2D views are added afterwards, and the export counts are reported
		/// as metrics.
		/// </summary>
		private void GenerateUserSelectedViews()
		{
			ExportViewOptionData exportViewOption = ExportViewOptionHelper.GetExportViewData( this.Document );
			// A positive MajorVersion is taken to mean that export view option data exists in the
			// document.
			bool useExportView = exportViewOption.MajorVersion > 0;
			List<View> selectedViews = exportViewOption.ExportViews; //Used when 1)ExportViewOption 2)IndexJSON has 2DView selected
			HashSet<string> exportViewSets = new HashSet<string>( exportViewOption.ExportViewSets.Select(x => x.Name) );
			// The following tests whether Revit DB add-in was invoked from User Interface or by WSService. This matters.
			var used2DRequeset = Context.IndexJSON.Selected2DViewIdsToExport != null;
			var used3DRequeset = Context.IndexJSON.Selected3DViewIdsToExport != null;
			// When only the 2D list is present, this branch adds no 3D views at all.
			if ( used2DRequeset || used3DRequeset )
			{
				if ( used3DRequeset )
				{
					foreach ( ElementIdOrUniqueId selV in Context.IndexJSON.Selected3DViewIdsToExport )
					{
						View3D v = null;
						// An ID is either a string, resolved as a UniqueId, or a numeric value.
						// The non-string case is unboxed as long, so a boxed int or other numeric
						// type would throw InvalidCastException.
						if ( selV.Id is string )
						{
							v = this.Document.GetElement( selV.Id as string ) as View3D;
						}
						else
						{
							v = this.Document.GetElement( RevitIdUtils.Int64ToElementId( (long)selV.Id ) ) as View3D;
						}
						// IDs that resolve to nothing, or to an element that is not a View3D, are
						// logged and skipped. They do not stop the loop.
						if ( v == null )
						{
							Log.WarnFormat( "Invalid 3D view ID {0}", selV.ToString() );
							continue;
						}
						// Passes isNewlyCreated false, so Modify3DViewParameters is skipped and
						// the existing view keeps its own settings. No view sets are attached, and
						// the view is not a master view.
						Add3DViewInformation( v, false, null, false, true, true, false );
					}
				}
			}
			else  // Used by Revit DB command line execution
			{
				// Handle 3D views first
				if ( !useExportView || selectedViews.Count == 0 )
				{
					using ( ViewSet checkVs = ViewResolver.GetViews( this.Document, VIEW_EXPORT_OPTION.EXPORT_SVF_3D ) )
					{
						View3D d3dView = null;

						bool createdView = false;
						foreach ( View v in checkVs )
						{
							// Only a View3D whose name is exactly "{3D}" qualifies, and the loop
							// stops at the first match.
							if ( v.Name.Equals( "{3D}" ) )
							{
								if ( v is View3D v3d )
								{
									d3dView = v3d;
									break;
								}
							}
						}

						// With no default view, one is created. createdView makes
						// Add3DViewInformation apply the parameter overrides, and
						// Context.Created3DView records that a view was added to the document.
						if ( d3dView == null )
						{
							d3dView = this.Create3DView();
							createdView = true;
							Context.Created3DView = true;
						}

						// The dictionary holds disposable ViewSets. The finally block disposes
						// each one even if adding the view throws, and skips null values through
						// ?.
						Dictionary<string, ViewSet> viewSheetSets = ViewResolver.GetViewSheetSets( this.Document );
						try
						{
							//do the 3D view actually go into sheets ?
							if ( !used3DRequeset )
							{
								// ViewResolver computes the view-set names that are stored with
								// the view's View3DInformation.
								List<string> viewSets = ViewResolver.GetViewSetsForView( d3dView, viewSheetSets, exportViewSets );
								Add3DViewInformation( d3dView, createdView, viewSets, false, true, true, false );
							}
						}
						finally
						{
							foreach ( ViewSet vs in viewSheetSets.Values )
							{
								vs?.Dispose();
							}
						}
					}
				}
				else
				{
					Dictionary<string, ViewSet> viewSheetSets = ViewResolver.GetViewSheetSets( this.Document );
					try
					{
						foreach ( View view in selectedViews )
						{
							List<string> viewSets =ViewResolver.GetViewSetsForView( view, viewSheetSets, exportViewSets );

							// Re-fetches the element by its ID and disposes it after use. Selected
							// views that are not View3D add nothing in this loop.
							using ( Element viewObj = (View)this.Document.GetElement( view.Id ) )
							{
								if ( viewObj is View3D v3d && !used3DRequeset )
								{
									Add3DViewInformation( v3d, false, viewSets, false, true, true, false );
								}
							}
						}
					}
					finally
					{
						// The null check guards the finally block in case no dictionary was
						// obtained.
						if ( viewSheetSets != null )
						{
							foreach ( ViewSet vs in viewSheetSets.Values )
							{
								vs?.Dispose();
							}
						}
					}
				}
			}


			// Handle other 2D views and sheets now
			foreach ( var item in List2DViewIdsForPublish( null ) )
			{
				// Each key is resolved to an element and cast with as View, so a non-view element
				// arrives as null. The value is forwarded unchanged to Add2DViewInformation.
				this.Add2DViewInformation( this.Document.GetElement( item.Key ) as View, item.Value );
			}

			// Log export view info
			int num3DViews = this.Context.Get3DViews().Count;
			int num2DViews = this.Context.Get2DViews().Count;
			// Sheets are counted among the 2D entries by resolving each ID. For example, 5 2D
			// entries of which 2 are ViewSheets are logged as Sheets: 2 and other 2D Views: 3.
			int numSheets = Context.Get2DViews().Count( vi2d => this.Document.GetElement( vi2d.Id.Int64ToElementId() ) is ViewSheet );
			Log.DebugFormat( "Exported 3D Views: {0}, Sheets: {1}, other 2D Views: {2}", num3DViews, numSheets, num2DViews - numSheets );

			// The metrics message is marked for collection with a fixed type prefix. All counts
			// are sent as strings.
			StatusReportMsg msgView2D = new StatusReportMsg();
			msgView2D.IsCollecToBDP = true;
			msgView2D.BDPMessageType = "[[extractor-metrics]]:";
			msgView2D.Message = "DSM_GenericInformation";
			msgView2D.FileProps = new Dictionary<string, string>();
			msgView2D.FileProps["rvt-Exported3DView"] = num3DViews.ToString();
			msgView2D.FileProps["rvt-Exported2DViews"] = num2DViews.ToString();
			msgView2D.FileProps["rvt-ExportedSheets"] = numSheets.ToString();
			this.ReportPartStatusChanged( msgView2D );
		}

		private void GenerateMasterViews()
		{
			// Master views are produced only when the index requests both 3D viewing and master 3D
			// view generation.
			if ( !IndexJSON.Has3DViewing || !IndexJSON.GenerateMaster3DViews )
			{
				return;
			}

			// Select today's phase filters for master views (this is what Revit does)
			var phaseFilter = m_PhaseFilterList.Value.FirstOrDefault( pf => pf.IsDefault );
			if ( phaseFilter == null )
			{
				// With no default filter, the first entry of the HashSet is used. A HashSet has no
				// defined order, so which filter that is is not fixed.
				phaseFilter = m_PhaseFilterList.Value.FirstOrDefault();
			}
			if ( phaseFilter == null )
			{
				// Master 3D views are not generated, because the filter must be specified while creating master views
				return;
			}

			// One master view is attempted per document phase, all sharing the same phase filter.
			foreach ( Phase phase in this.Document.Phases )
			{
				AddMaster3DView(phase, phaseFilter);
			}
		}
		#endregion Private methods

		#region Override methods

		/// <summary>
		/// Overrides AbstractTask.Run method
		/// </summary>
		public override void Run()
		{
			// CreateDirectory would also create any missing parent folders of Folders.Root.
			if ( !Directory.Exists( Folders.Root ) )
			{
				Directory.CreateDirectory( Folders.Root );
			}

			// Identities are read before any view is created. A failure here is reported, but Run
			// still continues.
			Autodesk.RevitExtractor.Data.SelfDocumentIdentity selfDocIds = GetRevitModelIdentities();

			// Creating views and phase filters and changing view parameters all need an open
			// transaction. If an exception escapes before Commit, disposing the started
			// transaction rolls all of those changes back.
			using ( Transaction transaction = new Transaction(Document, "create 3d view") )
			{
				transaction.Start();
				ListAllViewsForPublish();
				transaction.Commit();
			}

			StatusReportMsg msg = new StatusReportMsg();
			msg.Message = "DSM_InitialBubbleInformation";
			msg.FileProps = new Dictionary<string, string>();

			IList<View2DInformation> view2ds = new List<View2DInformation>();
			IList<View3DInformation> view3ds = new List<View3DInformation>();

			// Entries are split by runtime type. An entry that is neither View2DInformation nor
			// View3DInformation is not reported.
			foreach (var geometry in Context.ViewsInformation)
			{
				if (geometry is View2DInformation)
				{
					view2ds.Add((View2DInformation)geometry);
				}
				else if (geometry is View3DInformation)
				{
					view3ds.Add((View3DInformation)geometry);
				}
			}

			// The bomb covers serialization, reporting and the wait for bubble.json. StopBomb runs
			// in finally, so it is stopped even when one of these steps throws.
			var timeBomb = AppWatcher.GetInstance().NewBomb("Create_Initial_Bubble_Timeout", Config.CreateInitialBubbleTimeout, "Create Initial Bubble Json");
			try
			{
				// 2D views are sent only for dwfx or pdf output and 3D views only for svf. A
				// thumbnail is made when any of the three is requested.
				if (Context.Options.dwfx || Context.Options.pdf)
				{
					msg.FileProps["view2ds"] = JsonSerializer.Stringify(view2ds);
				}
				if (Context.Options.svf)
				{
					msg.FileProps["view3ds"] = JsonSerializer.Stringify(view3ds);
				}
				if (Context.Options.dwfx || Context.Options.pdf || Context.Options.svf)
				{
					msg.FileProps["modelThumbnailPath"] = GenerateModelThumbnail();
				}
				if (Context.Options.propDb)
				{
					// AddOutput gives a file path and Core1104 gives an empty path. Any other
					// storage type leaves databasePath out of the message.
					if (IndexJSON.PropertyDbStorageType == PropertyDbStorageType.AddOutput)
					{
						msg.FileProps["databasePath"] = Path.Combine(Folders.ResourceFolder, "model.sdb");
					}
					else if (IndexJSON.PropertyDbStorageType == PropertyDbStorageType.Core1104)
					{
						// set the empty path as c# in memory database has no database path
						msg.FileProps["databasePath"] = "";
					}
				}

				//Add the extended properties javascript database as a seperate output file when required
				if (IndexJSON.GenerateExtendedPropertyDB)
				{
					// Follows the same storage-type rules as databasePath, but points at the
					// extended folder.
					if (IndexJSON.PropertyDbStorageType == PropertyDbStorageType.AddOutput)
					{
						msg.FileProps["extendedDatabasePath"] = Path.Combine(Folders.ExtendedFolder, "extended_properties.sdb");
					}
					else if (IndexJSON.PropertyDbStorageType == PropertyDbStorageType.Core1104)
					{
						// set the empty path as c# in memory database has no database path
						msg.FileProps["extendedDatabasePath"] = "";
					}
				}

				// add aecModelData json on demand
				if (Context.Options.aecModelData)
				{
					// The AEC model data path is added only when a viewable output (dwfx, pdf or
					// svf) is also requested.
					if (Context.Options.dwfx || Context.Options.pdf || Context.Options.svf)
					{
						msg.FileProps["aecModelDataPath"] = Path.Combine(Folders.ResourceFolder, "AECModelData.json");
					}
				}

				if (selfDocIds != null)
				{
					msg.FileProps["selfDocumentIdentity"] = JsonSerializer.Stringify(selfDocIds);
				}
				// The wait below relies on bubble.json appearing in outdir after this report has
				// been sent.
				ReportPartStatusChanged(msg);

				//Wait for bubble.json be generated
				string filePath = Path.Combine(Context.Options.outdir, "bubble.json");
				// Polls every 50 ms until the file exists and is non-empty, so a file that is only
				// created but not yet written keeps the loop waiting. DebugConfig.DebugClient
				// skips the wait entirely.
				while (!DebugConfig.DebugClient && (!File.Exists(filePath) || new FileInfo(filePath).Length == 0))
				{
					Thread.Sleep(50);
				}
				Log.DebugFormat("Generated the initial bubble.json: {0}", filePath);
			}
			finally
			{
				AppWatcher.GetInstance().StopBomb(timeBomb);
			}
		}

		/// <summary>
		/// Gets the Revit model identities.
		/// </summary>
		/// <returns></returns>
		private Autodesk.RevitExtractor.Data.SelfDocumentIdentity GetRevitModelIdentities()
		{
			// Returns null only if the constructor itself throws. If a later step throws, the
			// object is returned with only the fields set before the failure.
			Autodesk.RevitExtractor.Data.SelfDocumentIdentity selfIdentity = null;
			try
			{
				selfIdentity = new Autodesk.RevitExtractor.Data.SelfDocumentIdentity();

				DocumentVersion docVersion = Document.GetDocumentVersion(Document);

				selfIdentity.InstanceId = docVersion.VersionGUID.ToString();
				selfIdentity.RevitNumberOfSaves = docVersion.NumberOfSaves;
				selfIdentity.DocumentId = Document.CreationGUID.ToString();
			}
			catch (Exception ex)
			{
				string warnText = string.Format("Error getting Revit model identities: {0}", ex.Message);
				Log.Error(warnText, ex);
				// The error is reported but not rethrown, so Run continues without complete
				// identities.
				ReportPartError(warnText, ErrorCodes.INTERNAL_FILE_MANAGMENT_ERROR);
			}

			return selfIdentity;
		}
		/// <summary>
		/// Builds one View3DInformation from the view. For newly created views it first applies the
		/// parameter overrides. It records the section box and type name, derives the SVF output
		/// path, and always appends the entry to ViewsInformation, even when a path error was saved
		/// on it.
		/// </summary>
		private void Add3DViewInformation(View3D targetView, bool isNewlyCreated, List<string> viewSets, bool isSimplified = false, bool overwritePartsVisibility = true, bool overwriteDisplayStyle = true, bool masterView = false)
		{
			string vName = ViewResolver.GetViewDisplayName(targetView);
			string vTitle = targetView.Title; //add title
			// The GUID key depends on isNewlyCreated and masterView as well as on the view's IDs.
			string viewGuidKey = SVFTask.Get3DViewGuid(targetView.UniqueId, targetView.Id, isNewlyCreated, masterView);
			List<string> phaseNames = phaseNameHelper.GetPhaseNames(targetView);
			List<string> phaseIds = phaseNameHelper.GetPhaseIds(targetView);

			View3DInformation vi = new View3DInformation(vName, vTitle, targetView.DisplayStyle.ToString(), targetView.Id.Value(), viewGuidKey, phaseNames, phaseIds, viewSets);
			vi.IsMasterView = masterView;
			vi.IsSimplified = isSimplified;
			if (masterView)
			{
				// Master views use a fixed subfolder name, which is passed on to getStagingFolder
				// below.
				vi.SubFolderName = "08f99ae5-b8be-4f8d-881b-128675723c10";
			}
			if (targetView.Category != null)
			{
				vi.CategoryName = targetView.Category.Name;
			}

			// Only views created by this task get the overrides. Views taken from the user's model
			// keep their settings.
			if (isNewlyCreated)
			{
				Modify3DViewParameters(targetView, vi, overwritePartsVisibility, overwriteDisplayStyle);
			}

			if (targetView.IsSectionBoxActive)
			{
				BoundingBoxXYZ sectionBox = targetView.GetSectionBox();
				if (sectionBox != null)
				{
					Transform boxTransform = sectionBox.Transform;
					// Stores Min then Max as six values. These are in the box's own coordinates,
					// which the transform below places in the model.
					vi.SectionBox = new List<double>(new double[6] { sectionBox.Min.X, sectionBox.Min.Y, sectionBox.Min.Z,
						sectionBox.Max.X, sectionBox.Max.Y, sectionBox.Max.Z });
					// Lays out 16 values: BasisX, BasisY and BasisZ each followed by 0, then
					// Origin, with Transform.Scale in the last slot.
					vi.SectionBoxTransform=new List<double>(new double[16]{
							boxTransform.BasisX.X,boxTransform.BasisX.Y,boxTransform.BasisX.Z,0,
							boxTransform.BasisY.X,boxTransform.BasisY.Y,boxTransform.BasisY.Z,0,
							boxTransform.BasisZ.X,boxTransform.BasisZ.Y,boxTransform.BasisZ.Z,0,
							boxTransform.Origin.X,boxTransform.Origin.Y,boxTransform.Origin.Z,boxTransform.Scale});
				}
			}

			// The type element is disposed right after its name is read. A view with no resolvable
			// type leaves TypeName unset.
			using (Element type = Document.GetElement(targetView.GetTypeId()))
			{
				if (type!=null)
				{
					vi.TypeName = type.Name;
				}
			}
		
			vi.ViewType = Utility.ConverTo(targetView.ViewType);
			#region generate 3d view svf file path

			string svfFileName = Utility.encodeFileName(vName);
			string localPath = Folders.getStagingFolder(targetView, isNewlyCreated, Context.Options.svf, vi.SubFolderName,masterView);
			// Without a staging folder only the error is saved, and FilePath stays unset.
			if (localPath == null)
			{
				Save3DViewError(vi, "Error detected when exporting Svf for View [" + vName + "]: staging folder for this view doesn't exist.", vName);
			}
			else
			{
				// The folder path and the encoded name together are kept within 249 characters.
				// For example, a 200-character folder leaves 49 characters, so a 60-character name
				// is cut to 49 and then gets ".svf". The separator and the extension are not
				// counted in the 249.
				int freeSpaceLeftForFilename = 249 - localPath.Length;
				if (freeSpaceLeftForFilename <= 0)
				{
					// A folder path of 249 or more characters saves an error. FilePath is still
					// assigned below with the untruncated name.
					Save3DViewError(vi, "Error detected when exporting Svf for View [" + vName + "]: target Svf file name is too long", vName);
				}
				else if (svfFileName.Length > freeSpaceLeftForFilename)
				{
					svfFileName = svfFileName.Substring(0, freeSpaceLeftForFilename);
				}

				svfFileName += ".svf";
				vi.FilePath = Path.Combine(localPath, svfFileName);
			}
			#endregion
			this.Context.ViewsInformation.Add(vi);
		}

		/// <inheritdoc cref="m_3dViewNameList"/>
		private HashSet<string> Cache3DViewName()
		{
			var result = new HashSet<string>();
			var collector = new FilteredElementCollector( this.Document );
			collector.OfClass( typeof( View3D ) );
			// Only views that can be printed contribute names, so names of non-printable 3D views
			// are not in the set.
			foreach ( View3D v in collector.Cast<View3D>() )
			{
				if ( v.CanBePrinted && !result.Contains( v.Name ) )
				{
					result.Add( v.Name );
				}
			}
			return result;
		}

		/// <inheritdoc cref="m_PhaseFilterList"/>
		private HashSet<PhaseFilter> CachePhaseFilter()
		{
			// Collects every PhaseFilter in the document. Modify3DViewParameters adds the filters
			// it creates, so later name checks see them too.
			var result = new HashSet<PhaseFilter>();
			var collector = new FilteredElementCollector( this.Document );
			collector.OfClass( typeof( PhaseFilter ) );
			foreach ( PhaseFilter phaseFilter in collector.Cast<PhaseFilter>() )
			{
				if ( !result.Contains( phaseFilter ) )
				{
					result.Add( phaseFilter );
				}
			}
			return result;
		}
		/// <summary>
		/// Creates a new 3D view in Revit document
		/// </summary>
		/// <returns>Newly created 3D view</returns>
		private View3D Create3DView()
		{
			// Uses the first ViewFamilyType of the three-dimensional family and returns null if
			// the document has none. A creation failure is reported and rethrown, which ends Run
			// before Commit.
			FilteredElementCollector vtCol = new FilteredElementCollector(Document);
			ElementClassFilter filter = new ElementClassFilter(typeof(Autodesk.Revit.DB.ViewFamilyType));
			FilteredElementIterator iterator = vtCol.WherePasses(filter).GetElementIterator();

			while (iterator.MoveNext())
			{
				ViewFamilyType viewFamilyTypeTemp = iterator.Current as ViewFamilyType;
				if (viewFamilyTypeTemp != null && viewFamilyTypeTemp.ViewFamily == ViewFamily.ThreeDimensional)
				{
					string defaultName = "3D";
					string newViewName = defaultName;
					int index = 1;
					// Picks the first free name among "3D", "3D 1", "3D 2" and so on. For example,
					// if "3D" and "3D 1" exist, the view is named "3D 2".
					while (this.m_3dViewNameList.Value.Contains(newViewName))
					{
						newViewName = defaultName + " " + (index++).ToString();
					}
					defaultName = newViewName;

					View3D created3DView;
					try
					{
						created3DView = View3D.CreateIsometric(this.Document, viewFamilyTypeTemp.Id);
					}
					catch (Exception e)
					{
						string errMsg = $"Failed to create new default isometric 3D view for view family type with id = {viewFamilyTypeTemp.Id} and name = {viewFamilyTypeTemp.ViewFamily}.";
						ExceptionReporter.Report(errMsg, e);
						Log.Error(errMsg, e);
						throw;
					}

					if (created3DView != null)
					{
						created3DView.Name = defaultName;
						// Recording the name makes a later call in the same run choose the next
						// suffix.
						this.m_3dViewNameList.Value.Add(created3DView.Name);
						return created3DView;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Creates a new 3D view for the given phase and subsequently adds this view to ViewInformation collection for output.
		/// </summary>
		/// <param name="phase">Phase for which a new view is created. Must not be null.</param>
		/// <param name="phaseFilter">Phase filter that will be applied when creating new 3D view. Must not be null.</param>
		private void AddMaster3DView(Phase phase, PhaseFilter phaseFilter)
		{
			// Creates at most one view per call. It stops at the first 3D view family type whose
			// view gets created, and either adds it or, if the view is empty, adds nothing.
			if ( phase == null )
			{
				throw new ArgumentNullException( "phase" );
			}
			if ( phaseFilter == null )
			{
				throw new ArgumentNullException( "phaseFilter" );
			}

			ElementId pointCloudCategoryId = new ElementId( BuiltInCategory.OST_PointClouds );
			FilteredElementCollector vtCol = new FilteredElementCollector( this.Document );
			ElementClassFilter filter = new ElementClassFilter( typeof( Autodesk.Revit.DB.ViewFamilyType ) );
			var iterator = vtCol.WherePasses( filter ).GetElementIterator();
			while ( iterator.MoveNext() )
			{
				ViewFamilyType viewFamilyTypeTemp = iterator.Current as ViewFamilyType;
				if ( viewFamilyTypeTemp != null && viewFamilyTypeTemp.ViewFamily == ViewFamily.ThreeDimensional )
				{
					View3D created3DView;
					try
					{
						// The type's default template is cleared only around CreateIsometric, so
						// the new view starts without it. It is then put back on the type.
						ElementId defaultTemplateId = viewFamilyTypeTemp.DefaultTemplateId;
						viewFamilyTypeTemp.DefaultTemplateId = ElementId.InvalidElementId;
						created3DView = View3D.CreateIsometric( this.Document, viewFamilyTypeTemp.Id );
						viewFamilyTypeTemp.DefaultTemplateId = defaultTemplateId;
					}
					catch ( Exception e )
					{
						string errMsg = $"Failed to create new isometric 3D view for view family type with id = {viewFamilyTypeTemp.Id} and name = {viewFamilyTypeTemp.ViewFamily}.";
						ExceptionReporter.Report( errMsg, e );
						Log.Error( errMsg, e );
						throw;
					}

					if ( created3DView != null )
					{
						// The name comes from the phase name with prohibited characters replaced,
						// and gets a suffix "_1", "_2" and so on until it is unused. For example,
						// if "Existing" is taken, the view becomes "Existing_1".
						string viewBaseName = phase.Name.ReplaceProhibitedChars();
						int i = 0;
						string formattedViewName;
						do
						{
							string viewIndex = ( i > 0 ) ? $"_{i}" : string.Empty;
							formattedViewName = $"{viewBaseName}{viewIndex}";
							i++;
						} while ( this.m_3dViewNameList.Value.Contains( formattedViewName ) );

						created3DView.Name = formattedViewName;

						// Removes any template still on the view, so that the settings below are
						// applied to the view itself.
						if ( created3DView.ViewTemplateId != ElementId.InvalidElementId )
						{
							created3DView.ViewTemplateId = ElementId.InvalidElementId;
						}

						List<ElementId> hiddenCategoryIds = new List<ElementId>();
						// Hide point cloud, annotation and analytical model categories.
						foreach ( Category category in this.Document.Settings.Categories )
						{
							// Only categories that can be hidden temporarily are considered. Point
							// clouds, annotation categories and analytical-model categories are
							// collected for hiding.
							if ( created3DView.CanCategoryBeHiddenTemporary( category.Id ) )
							{
								bool shouldBeHidden = false;
								if ( category.Id == pointCloudCategoryId )
								{
									shouldBeHidden = true;
								}

								if ( category.CategoryType == CategoryType.Annotation || category.CategoryType == CategoryType.AnalyticalModel)
								{
									shouldBeHidden = true;
								}

								if ( shouldBeHidden )
								{
									hiddenCategoryIds.Add( category.Id );
								}
							}
						}

						// Shows original elements rather than parts, and hides imported
						// categories.
						created3DView.PartsVisibility = PartsVisibility.ShowOriginalOnly;
						created3DView.AreImportCategoriesHidden = true;

						// Hide all linked Revit models
						FilteredElementCollector linkedRevitCol = new FilteredElementCollector( this.Document );
						linkedRevitCol.OfClass( typeof( RevitLinkType ) );
						foreach ( RevitLinkType rvtLinkType in linkedRevitCol.Cast<RevitLinkType>() )
						{
							Category linkCategory = rvtLinkType.Category;
							// A linked model's category that cannot be hidden is logged and left
							// visible.
							if ( !created3DView.CanCategoryBeHiddenTemporary( linkCategory.Id ) )
							{
								Log.WarnFormat( "Creating master view: category '{0}' of linked Revit model cannot be hidden.", linkCategory.Name );
								continue;
							}
							hiddenCategoryIds.Add( linkCategory.Id );
						}

						foreach ( var workset in new FilteredWorksetCollector( this.Document ).ToWorksets() )
						{
							// Worksets that are open are shown and closed ones are hidden.
							created3DView.SetWorksetVisibility( workset.Id, workset.IsOpen ? WorksetVisibility.Visible : WorksetVisibility.Hidden );
						}

						if ( created3DView.DesignOption != null && !created3DView.DesignOption.IsPrimary )
						{
							Log.WarnFormat( "Creating master view: design option '{0}' is defined but it's not primary.", created3DView.DesignOption.Name );
						}

						// All collected categories are hidden together in one call.
						created3DView.HideCategoriesTemporary( hiddenCategoryIds );

						// new view should belong to the given phase
						created3DView.get_Parameter( BuiltInParameter.VIEW_PHASE )?.Set( phase.Id );

						// new view should specify the passed phase filter
						created3DView.get_Parameter( BuiltInParameter.VIEW_PHASE_FILTER )?.Set( phaseFilter.Id );

						// The new name is recorded so the next phase's view cannot take it.
						this.m_3dViewNameList.Value.Add( created3DView.Name );
						created3DView.DisplayStyle = DisplayStyle.ShadingWithEdges;
						created3DView.Discipline = ViewDiscipline.Architectural;
						created3DView.SunlightIntensity = 0;

						// An empty view gets no entry. break leaves the loop, so the created view
						// stays in the document without being exported.
						if ( this.IsEmptyMasterView( created3DView ) )
						{
							break;
						}

						// isNewlyCreated is true while both overwrite flags are false. So the
						// overrides keep ShadingWithEdges and ShowOriginalOnly, and still set the
						// detail level, crop region and phase filter.
						this.Add3DViewInformation( created3DView, true, null, false, false, false, true );
						return;
					}
				}
			}
		}

		/// <summary>
		/// Returns true if the view is empty, i.e. not showing anything to end-user, false otherwise. If the view contains unsupported family instances only or
		/// there are no elements to be shown at all, the view is considered to be empty.
		/// </summary>
		/// <param name="view"></param>
		/// <returns></returns>
		private bool IsEmptyMasterView(View view)
		{
			// The collector is limited to elements visible in the view. The view counts as empty
			// when every element has no category or has a category whose visibility the view
			// cannot control. A view with no elements at all is also empty, because All returns
			// true on an empty sequence.
			using(FilteredElementCollector collector = new FilteredElementCollector(Document, view.Id))
			{
				return collector.All(element => element.Category == null || !element.Category.get_AllowsVisibilityControl(view));
			}
		}

		/// <summary>
		/// Each setting has its own try block, so one failure does not stop the rest. Failures are
		/// sent as DSM_InternalErrorMessage status messages with the OUT_OF_MEMORY_ERROR code.
		/// Crop-region problems are instead stored on vi.Messages.
		/// </summary>
		private void Modify3DViewParameters(View view, View3DInformation vi, bool overwritePartsVisibility = true, bool overwriteDisplayStyle = true)
		{
			try
			{
				view.DetailLevel = ViewDetailLevel.Fine;
			}
			catch (Exception)
			{
				GeometryNodeMessage err = new GeometryNodeMessage(GeometryNodeMessageType.Error, ErrorCodes.OUT_OF_MEMORY_ERROR, "Error detected when exporting Svf for View [" + view.Name + "]: Can not set DetailLevel for created 3D view");
				StatusReportMsg msg = new StatusReportMsg()
				{
					Message = "DSM_InternalErrorMessage",
					FileProps = new Dictionary<string, string>()
					{
						{"value", GeometryNodeMessage.JSONStringify(err)}
					}
				};
				ReportPartStatusChanged(msg);
			}

			try
			{
				if (overwriteDisplayStyle)
				{
					view.DisplayStyle = DisplayStyle.Realistic;
				}
			}
			catch (Exception)
			{
				GeometryNodeMessage err = new GeometryNodeMessage(GeometryNodeMessageType.Error, ErrorCodes.OUT_OF_MEMORY_ERROR, "Error detected when exporting Svf for View [" + view.Name + "]: Can not set DisplayStyle for created 3D view");
				StatusReportMsg msg = new StatusReportMsg()
				{
					Message = "DSM_InternalErrorMessage",
					FileProps = new Dictionary<string, string>()
					{
						{"value", GeometryNodeMessage.JSONStringify(err)}
					}
				};
				ReportPartStatusChanged(msg);
			}

			try
			{
				if (overwritePartsVisibility)
				{
					view.PartsVisibility = PartsVisibility.ShowPartsAndOriginal;
				}
			}
			catch (Exception)
			{
				GeometryNodeMessage err = new GeometryNodeMessage(GeometryNodeMessageType.Error, ErrorCodes.OUT_OF_MEMORY_ERROR, "Error detected when exporting Svf for View [" + view.Name + "]: Can not set PartsVisibility for created 3D view");
				StatusReportMsg msg = new StatusReportMsg()
				{
					Message = "DSM_InternalErrorMessage",
					FileProps = new Dictionary<string, string>()
					{
						{"value", GeometryNodeMessage.JSONStringify(err)}
					}
				};
				ReportPartStatusChanged(msg);
			}

			//Show crop region defaultly
			Category category = Document.Settings.Categories.get_Item(BuiltInCategory.OST_CropBoundaries);
			// When the view cannot control the visibility of crop boundaries, the crop error is
			// recorded without any attempt to show them.
			if (category.get_AllowsVisibilityControl(view))
			{
				try
				{
					view.SetCategoryHidden(category.Id, false);
				}
				catch (Exception)
				{
					GeometryNodeMessage errCrop = new GeometryNodeMessage(GeometryNodeMessageType.Error, ErrorCodes.SHOW_CROP_REGION_ERROR);
					vi.Messages.Add(errCrop);
				}
			}
			else
			{
				GeometryNodeMessage errCrop = new GeometryNodeMessage(GeometryNodeMessageType.Error, ErrorCodes.SHOW_CROP_REGION_ERROR);
				vi.Messages.Add(errCrop);
			}

			//Add a default phase filter option - new and existing shown by category, demolished and temporary not shown
			string newFilterName = "LMV";
			int phaseFilterCount = 1;

			// Picks the first unused filter name among "LMV", "LMV 1", "LMV 2" and so on. For
			// example, if "LMV" exists, the new filter is named "LMV 1".
			while (m_PhaseFilterList.Value.Select(pf => pf.Name).Contains(newFilterName))
			{
				newFilterName = "LMV" + " " + (phaseFilterCount++);
			}

			try
			{
				// Each call creates a new filter. New and existing elements are shown by category,
				// and demolished and temporary elements are not shown.
				PhaseFilter pf = PhaseFilter.Create(this.Document, newFilterName);
				pf.SetPhaseStatusPresentation(ElementOnPhaseStatus.New, PhaseStatusPresentation.ShowByCategory);
				pf.SetPhaseStatusPresentation(ElementOnPhaseStatus.Existing, PhaseStatusPresentation.ShowByCategory);
				pf.SetPhaseStatusPresentation(ElementOnPhaseStatus.Demolished, PhaseStatusPresentation.DontShow);
				pf.SetPhaseStatusPresentation(ElementOnPhaseStatus.Temporary, PhaseStatusPresentation.DontShow);
				Parameter phaseFilterParameter = view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER);
				// The filter is assigned only when the view has a writable phase-filter parameter.
				// It is still created and cached otherwise.
				if(phaseFilterParameter != null && !phaseFilterParameter.IsReadOnly)
				{
					phaseFilterParameter.Set(pf.Id);
				}
				// Caching the filter makes the next created view pick the next free name.
				m_PhaseFilterList.Value.Add(pf);
			}
			catch (Exception)
			{
				GeometryNodeMessage err = new GeometryNodeMessage(GeometryNodeMessageType.Error, ErrorCodes.OUT_OF_MEMORY_ERROR, "Error detected when exporting Svf for View [" + view.Name + "]: Can not create new phase filter for created 3D view");
				StatusReportMsg msg = new StatusReportMsg()
				{
					Message = "DSM_InternalErrorMessage",
					FileProps = new Dictionary<string, string>()
					{
						{"value", GeometryNodeMessage.JSONStringify(err)}
					}
				};
				ReportPartStatusChanged(msg);
			}
		}

		private bool IsViewSheet( View2DInformation vi2d )
		{
			// Uses the same sheet test that the export count applies to each 2D entry.
			return this.Document.GetElement( vi2d.Id.Int64ToElementId() ) is ViewSheet;
		}

		#endregion Private methods
	}
}
