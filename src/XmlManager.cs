/*
 * Maintains the mod's troop definition XML: a template file in the module's ModuleData folder and
 * a per-campaign copy in a CampaignSave folder named by the campaign's unique id.
 * SetCampaignFilePath must run before anything reads or writes the campaign copy, because that
 * path starts empty; SetCampaignCustomTroopXml or CreateXmlIfNeeded then seed the copy from the
 * template. Readers scan NPCCharacter elements for a matching id attribute to get name, gender,
 * face, group, skills and equipment, while the Change methods edit the passed document and save it
 * to the campaign copy. SaveXml regenerates every troop's skills and equipment from live game
 * characters.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

using System.Xml.Linq;
using TaleWorlds.CampaignSystem.Extensions;

namespace CustomTroop
{
    internal class XmlManager
    {
        /// <summary>
        /// Positions follow the game's equipment indices and are read back with Array.IndexOf;
        /// position 4 has an empty name, so a slot attribute of "" maps to 4 and an unknown name
        /// gives -1.
        /// </summary>
        internal static string[] equipmentSlot = {"Item0", "Item1", "Item2", "Item3", "", "Head", "Body", "Leg", "Gloves", "Cape", "Horse", "HorseHarness" };
        /// <summary>
        /// Static, yet set by the constructor and SetCampaignFilePath, so all instances and the
        /// static methods share whichever paths were set last.
        /// </summary>
        private static string troopFilePath = "";
        private static string campaignTroopFilePath = "";
        private static string campaignTroopBackupFolderPath = "";

        public XmlManager()
        {
            // Example: an assembly under .../CustomTroop/bin/... gives
            // .../CustomTroop/ModuleData/custom_troop.xml.
            troopFilePath = FormXmlPath("custom_troop.xml");
            // An empty name yields the ModuleData folder with a trailing separator, so
            // CampaignSave sits inside it and also ends with a separator that later string
            // concatenation relies on.
            campaignTroopBackupFolderPath = FormXmlPath("");
            campaignTroopBackupFolderPath = Path.Combine(campaignTroopBackupFolderPath, "CampaignSave" + Path.DirectorySeparatorChar);
            CreateFolderIfNeeded();
        }

        /// <summary>
        /// Rebuilds the path up to the first folder named CustomTroop, then appends ModuleData; if
        /// no such folder exists the whole assembly path plus a trailing separator is returned.
        /// </summary>
        private string FormXmlPath(string xmlName)
        {
            // Each segment is re-added with a trailing separator, which is why the folder result
            // already ends in one before ModuleData is appended.
            string[] splitStringList = Assembly.GetExecutingAssembly().Location.Split(Path.DirectorySeparatorChar);
            var path = "";
            foreach (var stringPiece in splitStringList)
            {
                path = path + stringPiece + Path.DirectorySeparatorChar;
                // Exact, case-sensitive match; the first segment with this name wins.
                if (stringPiece.Equals("CustomTroop"))
                {
                    path = path + "ModuleData" + Path.DirectorySeparatorChar + xmlName;
                    
                    return path;
                }
            }

            return path;
        }

        internal void CreateFolderIfNeeded()
        {
            // File.Exists is false for a directory, so CreateDirectory is called each time; it
            // does nothing when the folder already exists.
            if (!File.Exists(campaignTroopBackupFolderPath))
            {
                Directory.CreateDirectory(campaignTroopBackupFolderPath);
            }
        }

        /// <summary>
        /// Besides the check, shows a red on-screen message when the campaign copy is missing;
        /// GetCampaignFilePath and GetCampaignXml both go through it.
        /// </summary>
        internal bool IsCampaignFileExists()
        {
            if (File.Exists(campaignTroopFilePath))
            {
                return true;
            }

            // The {=id} prefix lets TextObject look up a localized string for that id, with the
            // text after it as fallback.
            var text = "{=custom_troop_no_campaign_file_message}The campaign file does not exists";
            TextObject textObject = new TextObject(text);
            InformationManager.DisplayMessage(new InformationMessage(textObject.ToString(), new Color(1f, 0f, 0f, 1f)));

            return false;
        }

        internal string GetCampaignFilePath()
        {
            // Gives an empty string, not null, when the copy is missing, after the message has
            // been shown.
            return IsCampaignFileExists() ? campaignTroopFilePath : "";
        }

        internal string GetTroopFilePath()
        {
            return troopFilePath;
        }

        internal void SetCampaignFilePath(Campaign campaign)
        {
            // Path.Combine with one argument returns it as given, so the file name is joined by
            // concatenation on the folder's trailing separator; example: id abc gives
            // .../CampaignSave/abc_custom_troop.xml.
            campaignTroopFilePath = Path.Combine(campaignTroopBackupFolderPath + campaign.UniqueGameId + "_custom_troop.xml");
        }

        internal void SetCampaignCustomTroopXml()
        {
            // Copies the template only when no campaign copy exists, so edits made during a
            // campaign survive later loads.
            if (!File.Exists(campaignTroopFilePath))
            {
                XDocument originalFile = XDocument.Load(troopFilePath);
                originalFile.Save(campaignTroopFilePath);
            }
        }

        internal XDocument GetCampaignXml()
        {
            // Null when the copy is missing; GetUnitEquipmentId turns a null document into an
            // empty list.
            return IsCampaignFileExists() ? XDocument.Load(campaignTroopFilePath) : null;
        }

        internal XDocument GetOriginXml()
        {
            return XDocument.Load(troopFilePath);
        }

        /// <summary>
        /// Same copy-once step as SetCampaignCustomTroopXml.
        /// </summary>
        internal void CreateXmlIfNeeded()
        {
            if (!File.Exists(campaignTroopFilePath))
            {
                XDocument originalFile = XDocument.Load(troopFilePath);
                originalFile.Save(campaignTroopFilePath);
            }
        }

        internal void SaveXml(string filePath)
        {
            // Each Clear step runs before its Change step so the regenerated skill and equipment
            // elements replace the old ones instead of adding to them; the file is read and
            // written at the same path.
            XDocument originalFile = XDocument.Load(filePath);
            originalFile = ClearAllSkillElement(originalFile);
            originalFile = ChangeAllUnitSkillElement(originalFile);
            originalFile = ClearAllEquipmentElement(originalFile);
            originalFile = ChangeAllEquipmentElement(originalFile);
            originalFile.Save(filePath);
        }

        internal static XDocument ClearAllEquipmentElement(XDocument doc)
        {
            // Removes both the Equipments wrapper and the older top-level equipmentSet and
            // equipment elements, so a file in either layout is written back in the Equipments
            // layout.
            XElement npcCharacterParent = doc.Element("NPCCharacters");

            foreach (XElement npcCharacter in npcCharacterParent.Elements("NPCCharacter"))
            {
                npcCharacter.Elements("Equipments").Remove();
                npcCharacter.Elements("equipmentSet").Remove();
                npcCharacter.Elements("equipment").Remove();
            }

            return doc;
        }

        static XDocument ChangeAllEquipmentElement(XDocument doc)
        {
            XElement npcCharacterParent = doc.Element("NPCCharacters");

            foreach (XElement npcCharacter in npcCharacterParent.Elements("NPCCharacter"))
            {
                // Troops with no matching game character end up with no equipment elements, since
                // the clear step already removed them.
                CharacterObject characterObject = CustomTroopBehavior.GetCharacterObject(npcCharacter.Attribute("id").Value);

                if (characterObject != null)
                {
                    List<Equipment> troopEquipmentSet = CustomTroopBehavior.GetTroopEquipmentSet(characterObject);

                    List<Equipment> troopCivEquipmentSet = CustomTroopBehavior.GetTroopCivEquipmentSet(characterObject);

                    List<Equipment> allTroopEquipSet = new List<Equipment>();

                    // Interleaves battle and civilian sets as battle 0, civilian 0, battle 1,
                    // civilian 1, which is why odd positions are marked civilian below; the
                    // civilian list needs at least as many sets as the battle list, and extra
                    // civilian sets are not written.
                    for (int i = 0; i < troopEquipmentSet.Count; i++)
                    {
                        allTroopEquipSet.Add(troopEquipmentSet[i]);
                        allTroopEquipSet.Add(troopCivEquipmentSet[i]);
                    }

                    //Setting equipment element
                    for (int i = 0; i < allTroopEquipSet.Count; i++)
                    {
                        List<EquipmentElement> troopEquipment = CustomTroopBehavior.GetTroopEquipment(allTroopEquipSet[i]);

                        // The Equipments wrapper is created on the first set only and fetched
                        // again on each pass.
                        if (i==0)
                        {
                            npcCharacter.Add(new XElement("Equipments"));
                        }

                        XElement equipments = npcCharacter.Element("Equipments");

                        bool civ = false;

                        if (i % 2 != 0)//second loop is civilian equipment loop
                        {
                            civ = true;
                        }
                        
                        // A bool value is written as "true" or "false", the exact strings the
                        // readers below compare against.
                        equipments.Add(new XElement("EquipmentRoster", new XAttribute("civilian", civ)));
                        XElement equipmentRoster = equipments.Elements("EquipmentRoster").Last();

                        // Empty slots are skipped, and position 4 would be written with an empty
                        // slot name.
                        for (int j = 0; j < equipmentSlot.Length; j++)
                        {
                            // troopEquipment is indexed like equipmentSlot and needs at least its
                            // 12 entries; ids get an "Item." prefix that readers later split off
                            // at the dot.
                            ItemObject item = troopEquipment[j].Item;
                            if (item != null)
                            {
                                equipmentRoster.Add(new XElement("equipment",
                                    new XAttribute("slot", equipmentSlot[j]),
                                    new XAttribute("id", "Item." + item.StringId)));
                            }
                        }
                    }
                }
            }

            return doc;
        }

        internal static XDocument ClearAllSkillElement(XDocument doc)
        {
            XElement npcCharacterParent = doc.Element("NPCCharacters");

            foreach (XElement npcCharacter in npcCharacterParent.Elements("NPCCharacter"))
            {
                // Every NPCCharacter needs a skills element; the element itself is kept so
                // ChangeAllUnitSkillElement can refill it.
                XElement skillParentElement = npcCharacter.Element("skills");

                if (skillParentElement.HasElements)
                {
                    skillParentElement.Elements().Remove();
                }
            }

            return doc;
        }

        internal static XDocument ChangeAllUnitSkillElement(XDocument doc)
        {
            XElement npcCharacterParent = doc.Element("NPCCharacters");

            foreach (XElement npcCharacter in npcCharacterParent.Elements("NPCCharacter"))
            {
                XElement skillParentElement = npcCharacter.Element("skills");

                CharacterObject characterObject = CustomTroopBehavior.GetCharacterObject(npcCharacter.Attribute("id").Value);

                if(characterObject != null)
                {
                    // Writes one skill element per skill with a positive value, in the game's
                    // skill list order; skills at 0 are left out.
                    foreach (SkillObject skillObject in TaleWorlds.CampaignSystem.Extensions.Skills.All.ToList())
                    {
                        int skillValue = characterObject.GetSkillValue(skillObject);
                        if (skillValue > 0)
                        {
                            skillParentElement.Add(new XElement("skill", new XAttribute("id", skillObject.StringId), new XAttribute("value", skillValue)));
                        }
                    }
                }
            }

            return doc;
        }

        internal static List<CustomClass.SkillRecord> GetUnitSkill(XDocument doc, string unitId)
        {
            List<CustomClass.SkillRecord> SkillList = new List<CustomClass.SkillRecord>();

            XElement npcCharacterParent = doc.Element("NPCCharacters");

            foreach (XElement npcCharacter in npcCharacterParent.Elements("NPCCharacter"))
            {
                // The scan does not stop at a match, so duplicate ids append the skills of each.
                if (npcCharacter.Attribute("id").Value.Equals(unitId))
                {
                    if (npcCharacter.Element("skills") != null)
                    {
                        foreach (XElement skillElement in npcCharacter.Element("skills").Elements("skill"))
                        {
                            int value = 0;
                            // A value that does not parse becomes 0.
                            int.TryParse(skillElement.Attribute("value").Value, out value);

                            SkillList.Add(new CustomClass.SkillRecord(skillElement.Attribute("id").Value, value));
                        }
                    }
                }
            }

            return SkillList;
        }

        internal void RenameUnit(XDocument doc, string unitId, string name)
        {
            XElement npcCharacterParent = doc.Element("NPCCharacters");

            foreach (XElement npcCharacter in npcCharacterParent.Elements("NPCCharacter"))
            {
                if (npcCharacter.Attribute("id").Value.Equals(unitId))
                {
                    // Whatever path doc came from, it is saved to the campaign copy, once per
                    // matching element.
                    npcCharacter.Attribute("name").Value = name;
                    doc.Save(campaignTroopFilePath);
                }
            }
        }

        internal static string GetUnitName(XDocument doc, string unitId)
        {
            XElement npcCharacterParent = doc.Element("NPCCharacters");

            foreach (XElement npcCharacter in npcCharacterParent.Elements("NPCCharacter"))
            {
                if (npcCharacter.Attribute("id").Value.Equals(unitId))
                {
                    return npcCharacter.Attribute("name").Value;
                }
            }

            // Empty string when no troop has the id.
            return "";
        }


        internal void ChangeUnitGender(XDocument doc, string unitId, string newGender)
        {
            XElement npcCharacterParent = doc.Element("NPCCharacters");

            foreach (XElement npcCharacter in npcCharacterParent.Elements("NPCCharacter"))
            {
                if (npcCharacter.Attribute("id").Value.Equals(unitId))
                {
                    // Adds the attribute first so the assignment below has something to set.
                    if (npcCharacter.Attribute("is_female") == null)
                    {
                        npcCharacter.Add(new XAttribute("is_female", "false"));
                    }

                    // Only exactly "M" means male; any other value, including "m", marks the troop
                    // female.
                    npcCharacter.Attribute("is_female").Value = newGender.Equals("M") ? "false" : "true";

                    doc.Save(campaignTroopFilePath);
                }
            }
        }

        internal static bool GetIsUnitFemale(XDocument doc, string unitId)
        {
            XElement npcCharacterParent = doc.Element("NPCCharacters");

            foreach (XElement npcCharacter in npcCharacterParent.Elements("NPCCharacter"))
            {
                if (npcCharacter.Attribute("id").Value.Equals(unitId))
                {
                    // This adds the attribute to doc in memory only; nothing is saved here.
                    if (npcCharacter.Attribute("is_female") == null)
                    {
                        npcCharacter.Add(new XAttribute("is_female", "false"));
                    }
                    // Anything other than exactly "false", such as "False", reads as female.
                    return !npcCharacter.Attribute("is_female").Value.Equals("false");
                }
            }

            return false;
        }


        internal void ChangeUnitFace(XDocument doc, string unitId, string newFace)
        {
            XElement npcCharacterParent = doc.Element("NPCCharacters");

            foreach (XElement npcCharacter in npcCharacterParent.Elements("NPCCharacter"))
            {
                if (npcCharacter.Attribute("id").Value.Equals(unitId))
                {
                    // The face element must exist; only its first face_key_template is changed,
                    // and without one the document is still saved unchanged.
                    XElement face = npcCharacter.Element("face").Element("face_key_template");

                    if(face != null)
                    {
                        // Stored as BodyProperty.<key>, the form GetUnitFace splits at the dot.
                        face.Attribute("value").Value = "BodyProperty." + newFace;
                    }
                    doc.Save(campaignTroopFilePath);
                }
            }
        }

        internal static string GetUnitFace(XDocument doc, string unitId)
        {
            XElement npcCharacterParent = doc.Element("NPCCharacters");

            foreach (XElement npcCharacter in npcCharacterParent.Elements("NPCCharacter"))
            {
                if (npcCharacter.Attribute("id").Value.Equals(unitId))
                {
                    if (npcCharacter.Element("face") != null)
                    {
                        XElement faceElement = npcCharacter.Element("face");
                        foreach (var face in faceElement.Elements("face_key_template"))
                        {
                            // Returns the piece after the first dot of the first template;
                            // example: BodyProperty.a gives a, and BodyProperty.a.b also gives a.
                            return face.Attribute("value").Value.Split('.')[1];
                        }
                    }
                }
            }

            return "";
        }

        internal void ChangeUnitGroup(XDocument doc, string unitId, string newGroup)
        {
            XElement npcCharacterParent = doc.Element("NPCCharacters");

            foreach (XElement npcCharacter in npcCharacterParent.Elements("NPCCharacter"))
            {
                if (npcCharacter.Attribute("id").Value.Equals(unitId))
                {
                    // default_group must already exist on the element; unlike gender, it is not
                    // added here.
                    npcCharacter.Attribute("default_group").Value = newGroup;

                    doc.Save(campaignTroopFilePath);
                }
            }
        }

        internal static string GetUnitGroup(XDocument doc, string unitId)
        {
            XElement npcCharacterParent = doc.Element("NPCCharacters");

            foreach (XElement npcCharacter in npcCharacterParent.Elements("NPCCharacter"))
            {
                if (npcCharacter.Attribute("id").Value.Equals(unitId))
                {
                    // A match without default_group does not end the scan; the result stays ""
                    // unless another element with the same id has the attribute.
                    if (npcCharacter.Attribute("default_group") != null)
                    {
                        return npcCharacter.Attribute("default_group").Value;
                    }
                }
            }

            return "";
        }

        internal List<string> GetAllCustomTroopId()
        {
            List<string> customTroopsIdList = new List<string>();
            // Reads the campaign copy from disk directly, without the missing-file message; ids
            // come back in document order, duplicates included.
            XDocument doc = XDocument.Load(campaignTroopFilePath);

            XElement npcCharacterParent = doc.Element("NPCCharacters");

            foreach (XElement npcCharacter in npcCharacterParent.Elements("NPCCharacter"))
            {
                customTroopsIdList.Add(npcCharacter.Attribute("id").Value);
            }

            return customTroopsIdList;
        }

        internal static List<EquipmentRecord> GetUnitEquipmentId(XDocument doc, string unitId)
        {
            List<EquipmentRecord> equipmentIDList = new List<EquipmentRecord>();

            if(doc == null)
            {
                return equipmentIDList;
            }

            XElement npcCharacterParent = doc.Element("NPCCharacters");

            foreach (XElement npcCharacter in npcCharacterParent.Elements("NPCCharacter"))
            {
                // The roster index restarts for each troop; the loop breaks after the first
                // matching troop.
                int equipmentRosterIndex = 0;
                if (npcCharacter.Attribute("id").Value.Equals(unitId))
                {
                    // No Equipments wrapper means the older layout, with equipmentSet elements
                    // directly under the troop.
                    XElement equipmentRosterParent = npcCharacter.Element("Equipments");

                    if (equipmentRosterParent == null)
                    {
                        //Work for old save file
                        foreach (XElement equipmentSetElement in npcCharacter.Elements("equipmentSet"))
                        {
                            bool isCiv = false;

                            if (equipmentSetElement.Attribute("civilian") != null && equipmentSetElement.Attribute("civilian").Value.Equals("true"))
                            {
                                isCiv = true;
                                // A civilian set takes the index of the battle set before it, and
                                // the increment at the end restores the count; example: battle,
                                // civilian, battle gives 0, 0, 1, while a civilian set listed
                                // first gets -1.
                                equipmentRosterIndex--;//to avoid CTD from EquipmentProgramAlgorithm->GetEquipmentChanges(index), 
                            }

                            foreach (XElement equipmentElement in equipmentSetElement.Elements())
                            {
                                int equipIdx = System.Array.IndexOf(equipmentSlot, equipmentElement.Attribute("slot").Value);

                                // Keeps the text after the first dot of ids such as Item.x;
                                // elements whose slot name is not in equipmentSlot are skipped.
                                string itemId = equipmentElement.Attribute("id").Value.Split('.')[1];

                                if (equipIdx > -1 && !string.IsNullOrEmpty(itemId))
                                {
                                    equipmentIDList.Add(new EquipmentRecord(equipIdx, itemId, equipmentRosterIndex, isCiv));
                                }
                            }

                            // Equipment elements placed directly under the troop are added again
                            // for every equipmentSet, each time as battle gear with that set's
                            // index.
                            foreach (var equipment in npcCharacter.Elements("equipment"))
                            {
                                int equipIdx = System.Array.IndexOf(equipmentSlot, equipment.Attribute("slot").Value);

                                string itemId = equipment.Attribute("id").Value.Split('.')[1];

                                if (equipIdx > -1 && !string.IsNullOrEmpty(itemId))
                                {
                                    equipmentIDList.Add(new EquipmentRecord(equipIdx, itemId, equipmentRosterIndex, false));
                                }
                            }

                            equipmentRosterIndex++;
                        }
                    }
                    else
                    {
                        // Same numbering over EquipmentRoster elements; as written by
                        // ChangeAllEquipmentElement, battle and civilian rosters alternate, so
                        // each pair shares one index.
                        foreach (XElement equipmentRosterElement in equipmentRosterParent.Elements("EquipmentRoster"))
                        {
                            bool isCiv = false;

                            if (equipmentRosterElement.Attribute("civilian") != null && equipmentRosterElement.Attribute("civilian").Value.Equals("true"))
                            {
                                isCiv = true;
                                equipmentRosterIndex--;//to avoid CTD from EquipmentProgramAlgorithm->GetEquipmentChanges(index), 
                            }

                            foreach (XElement equipmentElement in equipmentRosterElement.Elements())
                            {
                                int equipIdx = System.Array.IndexOf(equipmentSlot, equipmentElement.Attribute("slot").Value);

                                string itemId = equipmentElement.Attribute("id").Value.Split('.')[1];

                                if (equipIdx > -1 && !string.IsNullOrEmpty(itemId))
                                {
                                    equipmentIDList.Add(new EquipmentRecord(equipIdx, itemId, equipmentRosterIndex, isCiv));
                                }
                            }

                            equipmentRosterIndex++;
                        }
                    }

                    break;
                }
            }

            return equipmentIDList;
        }

        internal static int GetEquipmentSetNumber(XDocument doc, string unitId)
        {
            int equipmentRosterIndex = 0;

            XElement npcCharacterParent = doc.Element("NPCCharacters");

            foreach (XElement npcCharacter in npcCharacterParent.Elements("NPCCharacter"))
            {

                if (npcCharacter.Attribute("id").Value.Equals(unitId))
                {
                    XElement equipmentRosterParent = npcCharacter.Element("Equipments");

                    if (equipmentRosterParent == null)
                    {
                        //Old save format
                        foreach (XElement setElement in npcCharacter.Elements("equipmentSet"))
                        {
                            // Counts only sets whose civilian attribute is exactly "false"; sets
                            // without the attribute are not counted, and duplicate ids add up.
                            // Example: false, true, false gives 2.
                            if (setElement.Attribute("civilian")?.Value.Equals("false") == true)
                            {
                                equipmentRosterIndex = equipmentRosterIndex + 1;
                            }
                        }
                    }
                    else
                    {
                        foreach (XElement rosterElement in equipmentRosterParent.Elements("EquipmentRoster"))
                        {
                            if (rosterElement.Attribute("civilian")?.Value.Equals("false") == true)
                            {
                                equipmentRosterIndex = equipmentRosterIndex + 1;
                            }
                        }
                    }
                }
            }

            return equipmentRosterIndex;
        }

        internal void AddUnitToXml(XDocument doc, string previousUnit, CharacterObject newUnit)
        {
            XElement npcCharacterParent = doc.Element("NPCCharacters");
            XElement originNode = null;
            XElement originParentNode = null;

            foreach (XElement npcCharacter in npcCharacterParent.Elements("NPCCharacter"))
            {
                //Find the original node 
                if (npcCharacter.Attribute("id").Value.Equals(previousUnit))
                {
                    // new XElement(element) deep-copies the troop, so edits to the copy leave the
                    // original node as it was.
                    originNode = new XElement(npcCharacter);
                    originParentNode = npcCharacter;
                }
                //If the new unit already exist in the file, return
                if (npcCharacter.Attribute("id").Value.Equals(newUnit.StringId))
                {
                    // Returns before any change when the new id is already present, even if it
                    // appears after the previous unit.
                    return;
                }
            }

            //Modify the original node
            originNode.Element("upgrade_targets").RemoveNodes();
            // The copy keeps the original's skills, equipment and other attributes but has its
            // upgrade targets cleared, takes the new id and name, and sits 5 levels higher;
            // example: level 11 becomes 16.
            originNode.Attribute("id").Value = newUnit.StringId;
            originNode.Attribute("name").Value = newUnit.Name+"";
            originNode.Attribute("level").Value = (int.Parse(originNode.Attribute("level").Value) + 5) + "";

            // The original gains an upgrade target pointing at the copy, which is inserted right
            // after it.
            originParentNode.Element("upgrade_targets").Add(new XElement("upgrade_target", new XAttribute("id", "NPCCharacter." + newUnit.StringId)));
            originParentNode.AddAfterSelf(originNode);

            // Saved to both the template and the campaign copy, so later campaigns also start with
            // the unit; the campaign path goes through GetCampaignFilePath and its missing-file
            // message.
            doc.Save(GetTroopFilePath());
            doc.Save(GetCampaignFilePath());
        }

        internal XDocument RemoveUpgradePathFromXml(XDocument doc, CharacterObject unitDeleteFrom, CharacterObject unitDeleted)
        {
            XElement npcCharacterParent = doc.Element("NPCCharacters");

            // First throws InvalidOperationException when the troop or the upgrade_target is
            // absent; only the first matching target is removed, and doc changes only in memory,
            // so the caller must save.
            npcCharacterParent.Elements("NPCCharacter").First(x => x.Attribute("id").Value.Equals(unitDeleteFrom.StringId))
                .Element("upgrade_targets").Elements("upgrade_target").First(x => x.Attribute("id").Value.Equals("NPCCharacter." + unitDeleted.StringId)).Remove();

            return doc;
        }

        internal XDocument RemoveUnitFromXml(XDocument doc, CharacterObject unitDeleted)
        {
            XElement npcCharacterParent = doc.Element("NPCCharacters");

            // Removes only the first element with the id and leaves other troops' upgrade_target
            // entries untouched; doc is not saved here.
            npcCharacterParent.Elements("NPCCharacter").First(x => x.Attribute("id").Value.Equals(unitDeleted.StringId)).Remove();

            return doc;
        }
    }
}
