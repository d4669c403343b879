using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Collections;
using System.Runtime.InteropServices;
using DRAVEVIO.Robotics.Tps;
using DRAVEVIO.Robotics.Dcl;

namespace DRAVEVIO.Robotics.Tps
{
	#region TpsOptionInstaller
	/// <summary>
	/// Summary description for TpsOptionInstaller.
	/// </summary>
	sealed internal class TpsOptionInstaller
	{
		#region Static members
		// Hold the app path
		static private string _appPath;
		
		// Hold the temp dir
		static private string _tempDir;		

        // List that contain assemblies and assembly folder form home and system
        static private ArrayList _arrList = null;

		[DllImport("AdaptBase.dll")]
		static extern private bool AdaptStartApplication(string ExeName, string CmdLine);

		// Static constructor that intialize the installer
		static TpsOptionInstaller()
		{
			// Fields are reset first so that, if path lookup throws, they hold empty strings
			// rather than null.
			_appPath = string.Empty;
			_tempDir = string.Empty;
            _arrList = null;

			try
			{
				// CodeBase is the file URI that the assembly was loaded from; the folder of its local
				// path gets a trailing separator, which later string concatenation relies on.
				_appPath = System.IO.Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
				_appPath = System.IO.Path.GetFullPath(_appPath + System.IO.Path.DirectorySeparatorChar);
				_tempDir = System.IO.Path.GetTempPath();
			}
			catch(Exception e)
			{
				ExceptionHelp.GenerateException("TpsOptionInstaller.cs", "TpsOptionInstaller", e);
			}
		}
		
	    // Install all Tps option
		static public void InstallOptions(DRAVEVIO.Robotics.WinCore.TPAppFwk.Base.ITafSite iTafSite)
		{
			OptionInfo[] oInfos = null;

			try
			{
				if(System.Environment.OSVersion.Platform == PlatformID.WinCE)
				{
					#region WinCE
                    using (FileSystem dclFS = new FileSystem())
					{
						// Read the option registry.xml file
						try
						{
                            parseOptionRegistryXml(dclFS, out oInfos);
						}
						catch(GeneralException e)
						{
                            ExceptionHelp.TraceHandledSystemExceptions("TpsOptionInstaller.cs", "InstallOptions", e, "!!! Failed to install option because parseOptionRegistryXml failed");
							// Without the registry the option list is unknown, so the whole
							// install is abandoned.
							return;
						}

                        string language = Globalization.TpsCultureInfo.GetLanguage();
                        if (language != "en") // no translation until we support more languages
                        {
                            NetTrace.Write("[TpsOptionInstaller] Language: " + language + "\n");
                            string language_directory = Path.Combine(_appPath, language);
                            if (!Directory.Exists(language_directory))
                            {
                                Directory.CreateDirectory(language_directory);
                            }
                        }

						// Loop through option list
						foreach(OptionInfo oi in oInfos)
						{
							try
							{
                                // Resource copying is skipped for English; the installer assembly
                                // still loads for every option.
                                if (language != "en") // no translation until we support more languages
                                {
                                    // Copy the option resources
                                    copyResourcesFile(dclFS, oi, language);
                                }
								loadInstallerAssembly(oi);
							}
							catch(GeneralException e)
							{
                                ExceptionHelp.TraceHandledSystemExceptions("TpsOptionInstaller.cs", "InstallOptions", e, "!!! Failed to install option");
								// A failure in one option skips only that option; later options
								// are still installed and automatic views are started.
								continue;
							}
						}

						SearchAfterAndStartAutomaticViews(iTafSite);
					}
					#endregion
				}
				else
				{
                    //UAS 
                    _arrList = new ArrayList();

                    using (FileSystem dclFS = new FileSystem())
                    {
                        // Read the option registry.xml file
                        try
                        {
                            parseOptionRegistryXml(dclFS, out oInfos);
                        }
                        catch(GeneralException e)
                        {
                            ExceptionHelp.TraceHandledSystemExceptions("TpsOptionInstaller.cs", "InstallOptions", e, "!!! Failed to install option because parseOptionRegistryXml failed");
                            return;
                        }

                        // Must run before SearchAfterAndStartAutomaticViews, which reads _arrList
                        // to find controller views.
                        findOptionAssemblies(_arrList, oInfos);

                        // The cast gives null if the site does not implement ITafVCSite, and the
                        // next call then throws into the outer catch.
                        DRAVEVIO.Robotics.WinCore.TPAppFwk.Base.ITafVCSite itafvcsite = iTafSite as DRAVEVIO.Robotics.WinCore.TPAppFwk.Base.ITafVCSite;
                        itafvcsite.SetOptionSearchPaths(_arrList);
                        SearchAfterAndStartAutomaticViews(iTafSite);
                    }
					#endregion
				}
			}
			catch(Exception e)
			{
				ExceptionHelp.GenerateException("TpsOptionInstaller.cs", "InstallOptions", e);
			}
		}

        // Copies the resources file of the option from the controller to the PC
        static private void copyResourcesFile(FileSystem dclFS, OptionInfo oi, string lang)
        {
            string curDir = string.Empty;

            try
            {
                string localDir = System.IO.Path.Combine(_appPath, lang);

                // Create the local language dir if not exists
                if (!Directory.Exists(localDir))
                {
                    Directory.CreateDirectory(localDir);
                }

                // Store current remote dir
                curDir = dclFS.CurrentDirectory;

                // Get the option language remote path
                string remoteDir = string.Format("{0}/language/{1}/tps", oi.RemotePath, lang);

                // Set current remote dir to the option language path                
                dclFS.CurrentDirectory = remoteDir;

                string localFilePath;

                // Try get the remote files from the option dir
                DclFileInfo[] dclFInfos;
                try
                {
                    // A GeneralException here is taken to mean the option has no resources for
                    // this language, which is not an error.
                    dclFS.GetFiles(string.Empty, out dclFInfos);
                }
                catch (GeneralException)
                {
                    // Restore current remote dir
                    dclFS.CurrentDirectory = curDir;

                    // No such dir
                    return;
                }

                // Null is tested after Length is read, so a null array throws before the check; an
                // empty array simply copies nothing.
                if ((dclFInfos.Length > 0) && (dclFInfos != null))
                {
                    foreach (DclFileInfo dclFInfo in dclFInfos)
                    {
                        // If it is a file then copy it
                        if (dclFInfo.Type == FileType.File)
                        {
                            // Get the local file path for the remote file
                            localFilePath = string.Format("{0}\\{1}", localDir, dclFInfo.Name);

                            // The file already exist then continue with next file.
                            if (System.IO.File.Exists(localFilePath))
                                continue;

                            // Copy the resource to the local folder
                            dclFS.GetFileUsingPath(dclFInfo.FullName, localFilePath);
                        }
                    }
                }
            }
			catch(GeneralException e)
			{
				ExceptionHelp.ReThrowException("TpsOptionInstaller.cs", "copyResourcesFile", e);
			}
			catch(Exception e)
			{
				ExceptionHelp.GenerateException("TpsOptionInstaller.cs", "copyResourcesFile", e);
			}
        }

        // UAS
        // This function is called when tps shutdown
        static public int UnInstallVCOptions()
        {
            try
            {
                // Clearing and nulling the list makes a later SearchAfterAndStartAutomaticViews
                // collect no views on non-WinCE platforms.
                if (_arrList != null)
                {
                    _arrList.Clear();
                    _arrList = null;
                }
            }
            catch (Exception e)
            {
                ExceptionHelp.GenerateException("TpsOptionInstaller.cs", "UnInstallVCOptions", e);
            }
            // Always returns 0; failures are handled by ExceptionHelp only.
            return 0;
        }

        #region Static methods

        // Parse the option_registry.xml file
        static private void parseOptionRegistryXml(FileSystem dclFS, out OptionInfo[] oInfos)
		{
			XmlTextReader xmlTR = null;
			oInfos = null;

			try
			{
				// Get the option_registry.xml file from the (INTERNAL$)
				string localFile = string.Format("{0}option_registry.xml", _tempDir);
				// The registry is copied from the controller into the temp folder before parsing;
				// _tempDir from GetTempPath ends with a separator.
				dclFS.GetFileUsingPath("(INTERNAL$)/option_registry.xml", localFile);

				// Instanciate the xml reader
				xmlTR = new XmlTextReader(localFile);
				// A null resolver stops the reader from fetching external entities or DTDs.
				xmlTR.XmlResolver = null;

                ArrayList al = new ArrayList();

				// Loop through the document
				while(xmlTR.Read())
				{
					// Check that the node is of type element and has name entry
					if((xmlTR.NodeType == XmlNodeType.Element) && (xmlTR.Name == "entry"))
					{
                        // Each "entry" element gives one option; missing attributes yield null
                        // name or path.
                        al.Add(new OptionInfo(xmlTR.GetAttribute("option"),	xmlTR.GetAttribute("path")));
					}
				}

				// Close the xml reader
				xmlTR.Close();

                oInfos = new OptionInfo[al.Count];
                for (int i = 0; i < al.Count; i++)
                    oInfos[i] = (OptionInfo)al[i];
			}
			catch(GeneralException e)
			{
				ExceptionHelp.ReThrowException("TpsOptionInstaller.cs", "parseOptionRegistryXml", e);
			}
			catch(Exception e)
			{
				ExceptionHelp.GenerateException("TpsOptionInstaller.cs", "parseOptionRegistryXml", e);
			}
			finally
			{
				// Close is also called on success; calling it twice on XmlTextReader is harmless.
				if(xmlTR != null)
					xmlTR.Close();
			}
		}

		// Load the option installer assembly and call the install function
		static private void loadInstallerAssembly(OptionInfo oi)
		{
			try
			{
				// Goto that path and load the dll file
				if(System.IO.File.Exists(string.Format("{0}.dll", System.IO.Path.Combine(_appPath, oi.Name))))
				{
                    installOption(string.Format("{0}.dll", System.IO.Path.Combine(_appPath, oi.Name)));
				}
			}
			catch(Exception e)
			{
				ExceptionHelp.GenerateException("TpsOptionInstaller.cs", "loadInstallerAssembly", e);
			}
		}

        // Help function to findOptionAssemblies
        static private void AddAssemblies(string path, ArrayList list)
        {
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(path);
                if (dirInfo.Exists)
                {
                    FileInfo[] fInfo = dirInfo.GetFiles("TpsView*.dll");
                    list.AddRange(fInfo);
                    // The folder itself is added after its view files, so the list mixes FileInfo
                    // and DirectoryInfo entries; consumers filter by type.
                    list.Add(dirInfo);
                }
                else
                {
                    NetTrace.Write(string.Format("[TpsOptionInstaller] Folder '{0}' does not exist.\n", dirInfo.FullName));
                }
            }
            catch (Exception e)
            {
                ExceptionHelp.GenerateException("TpsOptionInstaller.cs", "AddAssemblies", e);
            }                        
        }

        // Search for option assemblies
        static private void findOptionAssemblies(ArrayList arrList, OptionInfo[] optionInfos)
        {
            try
            {
                // Find assemblies from home and folders
                using (Controller _dcl = new Controller())
                {
                    // Store the assemblies that is locatated in assembly folder (Home + System)
                    string systemFolder = string.Empty;
                    _dcl.GetEnvVariable("SYSTEM", ref systemFolder);
                    AddAssemblies(systemFolder, arrList);
                    // The same variable is reused for HOME; if that lookup does not set it, the
                    // SYSTEM folder would be scanned twice.
                    _dcl.GetEnvVariable("HOME", ref systemFolder);
                    AddAssemblies(systemFolder, arrList);
                }

                //Search for custecom addins add to option_registry.xml
                string oi_path = string.Empty;
                foreach (OptionInfo oi in optionInfos)
                {
                    // Each option's own "tps" subfolder under its remote path is also searched for
                    // add-in views.
                    oi_path = string.Format("{0}/tps", oi.RemotePath);
                    AddAssemblies(oi_path, arrList);
                }

            }
            catch (Exception e)
            {
                ExceptionHelp.GenerateException("TpsOptionInstaller.cs", "findOptionAssemblies", e);
            }
        }
		
		// Specific help funciton for handeling WCE and UAS
		static private int installOption(string path)
		{
			int res = 0;

			try
			{
				Assembly installerAssem = Assembly.LoadFrom(path);

				// Looping through the type instance to find the option installer interface type
				foreach(Type t in installerAssem.GetTypes())
				{
					// Looping through the interfaces
					foreach(Type i in t.GetInterfaces())
					{
						// Interfaces are matched by full name instead of by type identity, so a
						// match still occurs when the interface type comes from a separately
						// loaded copy of the assembly.
						if(i.FullName == "DRAVEVIO.Robotics.Taf.Base.ITafOptionInstaller")
						{
							object obj = installerAssem.CreateInstance(t.FullName);
							// Every implementing type in the assembly is installed; res keeps only
							// the last result, and negative values are reported by error text.
							res = ((DRAVEVIO.Robotics.Taf.Base.ITafOptionInstaller)obj).Install();
							if(res < 0)
							{
								NetTrace.Write(string.Format("[TpsOptionInstaller] Error: '{0}'\n", ((DRAVEVIO.Robotics.Taf.Base.ITafOptionInstaller)obj).GetErrorMessage(res)));
							}
						}
					}
				}
			}
			catch(Exception e)
			{
				ExceptionHelp.GenerateException("TpsOptionInstaller.cs", "installOption", e);
			}

			return res;
		}

		// UAS: Searches for new added assemblies in the home folder
		static public void SearchAfterAndStartAutomaticViews(DRAVEVIO.Robotics.WinCore.TPAppFwk.Base.ITafSite itafsite)
		{
			try
			{
                ArrayList arrAssemblies = new ArrayList();

                // Local views are found by the "TpsView*.dll" name pattern in the application
                // folder, with full paths returned.
                string[] localViews = Directory.GetFiles(_appPath, "TpsView*.dll");

                // If it is UAS we must then collect the hole name
                // WCE home and the controller home is the same folder
                if (System.Environment.OSVersion.Platform != PlatformID.WinCE)
                {
                    // When _arrList is null (no non-WinCE install has run, or UnInstallVCOptions
                    // cleared it), no views are collected on this platform, not even local ones.
                    if (_arrList != null)
                    {
                        foreach (string str in localViews)
                        {
                            arrAssemblies.Add(str);
                        }

                        // Add local assemblies and controller assemblies
                        foreach (object arrObj in _arrList)
                        {
                            if (arrObj is FileInfo)
                            {
                                // Only the file name is added for controller assemblies, unlike
                                // the full local paths above, so TafAssembly.Load must resolve
                                // them through the search paths set in InstallOptions.
                                arrAssemblies.Add(((FileInfo)arrObj).Name);
                            }
                        }
                    }
                }
                else
                {
                    // Add local assemblies
                    foreach (string str in localViews)
                    {
                        arrAssemblies.Add(str);
                    }
                }

                // Indices advance only when nothing is removed, because RemoveAt shifts the next
                // entry into slot j; a plain for loop with j++ would skip it.
                for (int j = 0; j < arrAssemblies.Count; )
                {
                    if (BannedViews.IsBanned((string)arrAssemblies[j]))
                    {
                        arrAssemblies.RemoveAt(j);
                    }
                    else
                        j++;
                }

                // First pass only loads each view and touches its TacAttribute metadata, so a view
                // that fails to load or reflect is banned before any view is launched in the
                // second pass.
                Assembly assembly = null;
                foreach (string str in arrAssemblies)
				{
					try
					{
                        assembly = DRAVEVIO.Robotics.Taf.Base.TafAssembly.Load(str);

                        if (assembly != null)
                        {
                            foreach (Module module in assembly.GetModules())
                            {
                                foreach (Type type in module.GetTypes())
                                {
                                    type.GetCustomAttributes(typeof(DRAVEVIO.Robotics.Taf.Base.TacAttribute), false);
                                }
                            }
                        }
                    }
                    catch (Exception e) // UAS
                    {
                        // The matching ".gtpu.dll" companion of a failing view is banned too;
                        // LastIndexOf('.') assumes the name has an extension, e.g. "TpsViewA.dll"
                        // gives "TpsViewA.gtpu.dll".
                        string gtpuview = str.Substring(0, str.LastIndexOf('.')) + ".gtpu.dll";
                        BannedViews.Add(str);
                        BannedViews.Add(gtpuview);
                        FPLogMsg FPLogMessage = new FPLogMsg();
                        FPLogMessage.TitleResource = "STBEVT_TXT_STARTPRBLM";
                        FPLogMessage.Title = null;
                        FPLogMessage.DescriptionInfoResource = "STBEVT_TXT_ERRORLOADFILE";
                        FPLogMessage.DescriptionInfo = str;
                        FPLogMessage.ExtendedInfoResource = "STBEVT_TXT_ADDTNFO";
                        FPLogMessage.ExtendedInfo = e.ToString();
                        FPLog.Add(FPLogMessage);
                        DRAVEVIO.Robotics.Dcl.ExceptionHelp.TraceHandledSystemExceptions("TpsOptionInstaller.cs", "SearchAfterAndStartAutomaticViews", e);
                    }
                }

                // Repeated filter removes the views banned during the first pass so they are not
                // loaded again below.
                for (int j = 0; j < arrAssemblies.Count; )
                {
                    if (DRAVEVIO.Robotics.Dcl.BannedViews.IsBanned((string)arrAssemblies[j]))
                    {
                        arrAssemblies.RemoveAt(j);
                    }
                    else
                        j++;
                }

                // Second pass launches a new instance of every type whose TacAttribute has
                // Automatic startup mode, once per TacStartPanelInfoAttribute on that type.
                foreach (string str in arrAssemblies)
                {
                    try
                    {
                        // UAS
                        assembly = DRAVEVIO.Robotics.Taf.Base.TafAssembly.Load(str);
                        if (assembly != null)
                        {
                            // Loop through all type instances in the assembly
                            foreach (Type t in assembly.GetTypes())
                            {
                                // Get the TacAttribute
                                object[] objs = t.GetCustomAttributes(typeof(DRAVEVIO.Robotics.Taf.Base.TacAttribute), false); // UAS

                                foreach (object o in objs)
                                {
                                    // If it is a TafControl then
                                    DRAVEVIO.Robotics.Taf.Base.TacAttribute ta = (DRAVEVIO.Robotics.Taf.Base.TacAttribute)o; // UAS
                                    if (ta.StartupMode == DRAVEVIO.Robotics.Taf.Base.TacStartupMode.Automatic) // UAS
                                    {
                                        // Get the TacStartPanelInfoAttribute
                                        object[] objsInfo = t.GetCustomAttributes(typeof(DRAVEVIO.Robotics.Taf.Base.TacStartPanelInfoAttribute), false); // UAS

                                        // Inspect TafStartPanelInfoAttribute to test if it is possible to load the PlugIn.
                                        foreach (object objInfo in objsInfo)
                                        {
                                            // Cast to TafStartPanelInfoAttribute
                                            DRAVEVIO.Robotics.Taf.Base.TacStartPanelInfoAttribute stInfo = (DRAVEVIO.Robotics.Taf.Base.TacStartPanelInfoAttribute)objInfo; // UAS

                                            DRAVEVIO.Robotics.WinCore.TPAppFwk.Base.TacLaunchInfo linfo = new DRAVEVIO.Robotics.WinCore.TPAppFwk.Base.TacLaunchInfo();
                                            linfo.AssemblyName = stInfo.AssemblyName;
                                            linfo.ControlType = stInfo.ControlType;
                                            linfo.ResourceAssembly = stInfo.ResourceAssembly;
                                            linfo.ResourceBaseName = stInfo.ResourceBaseName;
                                            linfo.NoCloseBtn = !stInfo.Closeable;
                                            linfo.CreateNewInstance = true;

                                            DRAVEVIO.Robotics.WinCore.TPAppFwk.Base.TacContainerContext context;

                                            itafsite.LaunchTPAppControl(ref linfo, out context);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        FPLogMsg FPLogMessage = new FPLogMsg();
                        FPLogMessage.TitleResource = "STBEVT_TXT_STARTPRBLM";
                        FPLogMessage.Title = null;
                        FPLogMessage.DescriptionInfoResource = "STBEVT_TXT_UNABLELOAD";
                        FPLogMessage.DescriptionInfo = str;
                        FPLogMessage.ExtendedInfoResource = "STBEVT_TXT_ADDTNFO";
                        FPLogMessage.ExtendedInfo = e.ToString();
                        FPLog.Add(FPLogMessage);
                        ExceptionHelp.TraceHandledSystemExceptions("TpsOptionInstaller.cs", "SearchAfterAndStartAutomaticViews 1", e, str);
                    }
                }
			}
			catch(Exception e)
			{
				ExceptionHelp.GenerateException("TpsOptionInstaller.cs", "SearchAfterAndStartAutomaticViews", e);
			}
		}
		#endregion

		#region OptionInfo
		/// <summary>
		/// Summary description for innerclass OptionInfo.
		/// </summary>
		private class OptionInfo
		{
			#region Member variables
			// Hold member variables
			private string _name = string.Empty;
			private string _remotePath = string.Empty;
			private string _localPath = string.Empty;
			#endregion
			
			public OptionInfo(string name, string remotePath)
			{
				_name = name;
				_remotePath = remotePath;
			}
			#region Properties

			public string Name
			{
				get{ return _name; }
			}

			public string RemotePath
			{
				get{ return _remotePath; }
			}

			public string LocalPath
			{
				set{ _localPath = value; }
				get{ return _localPath; }
			}
			#endregion
		}
		#endregion
	}
	#endregion

}
