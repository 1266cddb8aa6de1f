/*
 * Merges the supported-resolution lists of video streams from several capability XML files and
 * writes the union back into the last of those files. It also reads encoder capture modes from
 * entity caps and applies one of them to each encoder. AddResolutionsFromFiles fills
 * m_resolutionsDictionary, keyed by each VideoStream's Guid text, and records LastFilePath.
 * GetMergedExtractedCaps needs both, so it must run afterwards on the same instance. Resolution
 * lists are kept as comma-separated strings, sorted and free of duplicates, and capture-mode lists
 * are read from each video encoder's comma-separated parameter.
 */
using ExtensionWrapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using EntityConfig = Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using System.IO;

namespace ExtensionTests.General
{
    public class CapsExtractionTestsHelpers
    {
        /// <summary>
        /// Set for every file that AddResolutionsFromFiles visits, even one whose nodes failed the
        /// checks, and it names the file that GetMergedExtractedCaps rewrites.
        /// </summary>
        protected string LastFilePath;
        /// <summary>
        /// Maps the inner text of a VideoStream Guid node to the merged resolution list gathered so
        /// far. Entries build up across calls and are never removed.
        /// </summary>
        protected Dictionary<string, string> m_resolutionsDictionary = new Dictionary<string, string>();

        public CapsExtractionTestsHelpers()
        {
        }

        /// <summary>
        /// Returns false if any file had no VideoStream node list, or had a stream without exactly
        /// one Guid node and one resolution Params node. Once the flag is false it stays false:
        /// later files are still loaded and become LastFilePath, but their resolutions are not
        /// merged.
        /// </summary>
        public bool AddResolutionsFromFiles(string[] filePathList)
        {
            bool checkNodesMandatoryFields = true;

            foreach (var filePath in filePathList)
            {
                XmlDocument doc = new XmlDocument();
                // With a null resolver, no external resources referenced by the document are
                // resolved while loading.
                doc.XmlResolver = null;
                doc.Load(filePath);
                // Get Video Stream nodes
                XmlNodeList nodesList = doc.SelectNodes(".//SubEntities[Type='VideoStream']");
                if (nodesList == null)
                {
                    checkNodesMandatoryFields = false;
                }
                if (checkNodesMandatoryFields)
                {
                    // Parse Node Guid and Resolutions 
                    foreach (XmlNode node in nodesList)
                    {
                        XmlNodeList guidNode = node.SelectNodes(".//Guid");
                        XmlNodeList paramsNode = node.SelectNodes(".//Params[@Param='VideoInput_Stream_SupportedResolutionList']");
                        // A stream that fails this check clears the flag, but the loop goes on, so
                        // later streams in the same file are still merged.
                        if (guidNode != null && guidNode.Count == 1 && paramsNode != null && paramsNode.Count == 1)
                        {
                            // Fill Dictionary, appending values
                            string currentResolution = paramsNode[0].Attributes?["Value"]?.Value;
                            string mergedResolution;

                            //If key exists, get previously stored resolution
                            m_resolutionsDictionary.TryGetValue(guidNode[0].InnerText, out mergedResolution);

                            mergedResolution = SortAndMergeComaSeparatedStrings(mergedResolution, currentResolution);

                            // Update dictionary with merged resolutions
                            m_resolutionsDictionary[guidNode[0].InnerText] = mergedResolution;
                        }
                        else
                        {
                            checkNodesMandatoryFields = false;
                        }
                    }
                }
                LastFilePath = filePath;
            }
            return checkNodesMandatoryFields;
        }

        public string GetMergedExtractedCaps()
        {
            string retPath = LastFilePath;
            
            // A null or empty LastFilePath is returned unchanged and no file is touched. A missing
            // file or a null node list returns an empty string, and success returns the path of
            // the rewritten file.
            if(!String.IsNullOrEmpty(LastFilePath))
            {
                // Open last created file, because it should be the same format for all xml
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                if (System.IO.File.Exists(LastFilePath))
                {
                    doc.Load(LastFilePath);

                    // Get Video Stream nodes
                    XmlNodeList nodesList = doc.SelectNodes(".//SubEntities[Type='VideoStream']");

                    if (nodesList != null)
                    {
                        // Insert each resolution merged
                        foreach (XmlNode node in nodesList)
                        {
                            XmlNodeList guidNode = node.SelectNodes(".//Guid");
                            XmlNodeList paramsNode = node.SelectNodes(".//Params[@Param='VideoInput_Stream_SupportedResolutionList']");
                            string mergedResolution;

                            // Streams whose Guid was never collected, or that lack exactly one
                            // Guid node and one Params node, are left unchanged.
                            if (guidNode.Count == 1 && paramsNode.Count == 1
                                && m_resolutionsDictionary.TryGetValue(guidNode[0].InnerText, out mergedResolution))
                            {
                                // Only an existing Value attribute is overwritten; a missing one
                                // is not created.
                                if (paramsNode[0].Attributes?["Value"]?.Value != null)
                                {
                                    paramsNode[0].Attributes["Value"].Value = mergedResolution;
                                }
                            }
                        }
                        // Save file
                        doc.Save(LastFilePath);
                    }
                    else
                    {
                        retPath = "";
                    }
                }
                else
                {
                    retPath = "";
                }

            }
            return retPath;            
        }

        /// <summary>
        /// Returns the length of the longest capture mode list among the video encoders. An encoder
        /// with no list still counts as 1, because splitting an empty string gives one element, so
        /// 0 comes back only when there are no encoders. For example, lists "A,B" and "A,B,C" give
        /// 3.
        /// </summary>
        public int GetMaximumNumberOfCaptureModes(Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface.EntityCaps unitCaps)
        {
            // Get all video encoders
            var encoderEntityCapsList = unitCaps.GetSubEntityCapsList(EntityConfig.EntityType.VideoEncoder) ??
                                       new List<Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface.EntityCaps>();

            int nbCaptureModes = 0;
            foreach (var encoderEntityCaps in encoderEntityCapsList)
            {
                nbCaptureModes = Math.Max((encoderEntityCaps?.Params[EntityConfig.ParameterType.VideoEncoder_CaptureModeList]?.Value ?? "").Split(',').Length,
                                          nbCaptureModes);
            }
            return nbCaptureModes;
        }

        /// <summary>
        /// Applies the entry at index captureModeNumber (zero-based) of each encoder's own list.
        /// Encoders with a shorter list are skipped, so a number below
        /// GetMaximumNumberOfCaptureModes may reach only some encoders.
        /// </summary>
        public void SetCaptureModeForAllEncoders(ExtensionWrapperBase extensionWrapper, Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface.EntityCaps unitCaps, int captureModeNumber)
        {
            // Get all video encoders
            var encoderEntityCapsList = unitCaps.GetSubEntityCapsList(EntityConfig.EntityType.VideoEncoder) ??
                                        new List<Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface.EntityCaps>();
            foreach (var encoderEntityCaps in encoderEntityCapsList)
            {
                string[] encoderCaptureModes = (encoderEntityCaps?.Params[EntityConfig.ParameterType.VideoEncoder_CaptureModeList]?.Value ?? "").Split(',');
                if (captureModeNumber < encoderCaptureModes.Length)
                {
                    extensionWrapper.SetCaptureMode(encoderEntityCaps.Guid, encoderCaptureModes[captureModeNumber]);
                }
            }
        }

        /// <summary>
        /// Joins the two strings, splits them, sorts the items and walks through them, keeping a
        /// non-empty item only if it differs from the last one kept. Sorting puts duplicates side
        /// by side, so this removes them. For example, "640x480,1280x720" and "1280x720,1920x1080"
        /// give "1280x720,1920x1080,640x480", ordered as strings rather than by size.
        /// </summary>
        private string SortAndMergeComaSeparatedStrings(string firstString, string secondString)
        {
            var strList = (firstString + "," + secondString).Split(',');
            // Sort array and delete duplicates
            Array.Sort(strList);
            string resolutionMerged = "";
            string prevStr = "";
            foreach (var str in strList)
            {
                if (!string.IsNullOrEmpty(str) && (str.CompareTo(prevStr) != 0))
                {
                    resolutionMerged += str + ",";
                    prevStr = str;
                }
            }
            // Remove last coma
            resolutionMerged = resolutionMerged.TrimEnd(',');

            return resolutionMerged;
        }
    }
}
