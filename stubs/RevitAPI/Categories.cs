// Stand-in for Revit's categories (Autodesk.Revit.DB.Category, Categories, Settings): the categories a model file uses or lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Category
    {
        internal Category(ElementId id, string name, CategoryType type)
        {
            Id = id;
            Name = name;
            CategoryType = type;
        }

        public CategoryType CategoryType { get; }
        public ElementId Id { get; }
        public string Name { get; }

        public bool get_AllowsVisibilityControl(View view)
        {
            return view != null && (CategoryType == CategoryType.Model || CategoryType == CategoryType.Annotation);
        }

        // Revit's name and kind of the built-in categories a model usually names (others: the enum name, a model category).
        internal static Category Create(ElementId id, string name = null, CategoryType? type = null)
        {
            var known = Describe((BuiltInCategory)(int)id.Value);
            // Names here are fixed English text whatever the preferred language, whereas Revit
            // gives category names in the session's language.
            return new Category(id, name ?? known.Key ?? id.ToString(), type ?? known.Value);
        }

        private static KeyValuePair<string, CategoryType> Describe(BuiltInCategory category)
        {
            string name;
            var type = CategoryType.Model;
            switch (category)
            {
                case BuiltInCategory.OST_StairsRailing:
                    name = "Railings";
                    break;
                case BuiltInCategory.OST_GenericModel:
                    name = "Generic Models";
                    break;
                case BuiltInCategory.OST_CurtainWallPanels:
                    name = "Curtain Panels";
                    break;
                case BuiltInCategory.OST_CurtainWallMullions:
                    name = "Curtain Wall Mullions";
                    break;
                case BuiltInCategory.OST_SpecialityEquipment:
                    name = "Specialty Equipment";
                    break;
                case BuiltInCategory.OST_ProjectBasePoint:
                    name = "Project Base Point";
                    break;
                case BuiltInCategory.OST_SharedBasePoint:
                    name = "Survey Point";
                    break;
                case BuiltInCategory.OST_RvtLinks:
                    name = "RVT Links";
                    break;
                case BuiltInCategory.OST_DetailComponents:
                    name = "Detail Items";
                    break;
                case BuiltInCategory.OST_PointClouds:
                    name = "Point Clouds";
                    break;
                case BuiltInCategory.OST_GenericAnnotation:
                    name = "Generic Annotations";
                    type = CategoryType.Annotation;
                    break;
                case BuiltInCategory.OST_TitleBlocks:
                    name = "Title Blocks";
                    type = CategoryType.Annotation;
                    break;
                case BuiltInCategory.OST_TextNotes:
                    name = "Text Notes";
                    type = CategoryType.Annotation;
                    break;
                case BuiltInCategory.OST_CropBoundaries:
                    name = "Crop Boundaries";
                    type = CategoryType.Annotation;
                    break;
                case BuiltInCategory.OST_VolumeOfInterest:
                    name = "Scope Boxes";
                    type = CategoryType.Annotation;
                    break;
                case BuiltInCategory.OST_Grids:
                case BuiltInCategory.OST_Levels:
                case BuiltInCategory.OST_Dimensions:
                case BuiltInCategory.OST_Cameras:
                case BuiltInCategory.OST_Viewports:
                    name = category.ToString().Substring(4);
                    type = CategoryType.Annotation;
                    break;
                case BuiltInCategory.OST_Views:
                case BuiltInCategory.OST_Sheets:
                case BuiltInCategory.OST_Phases:
                case BuiltInCategory.OST_Schedules:
                case BuiltInCategory.OST_ProjectInformation:
                    name = category == BuiltInCategory.OST_ProjectInformation ? "Project Information" : category.ToString().Substring(4);
                    type = CategoryType.Internal;
                    break;
                default:
                    name = Enum.IsDefined(typeof(BuiltInCategory), category) && category != BuiltInCategory.INVALID
                        ? SplitWords(category.ToString().Substring(4)) : null;
                    break;
            }
            return new KeyValuePair<string, CategoryType>(name, type);
        }

        private static string SplitWords(string name)
        {
            var chars = new List<char>();
            for (var i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]) && char.IsLower(name[i - 1]))
                {
                    chars.Add(' ');
                }
                chars.Add(name[i]);
            }
            return new string(chars.ToArray());
        }
    }

    public class Categories : IEnumerable
    {
        private readonly Document _document;

        internal Categories(Document document)
        {
            _document = document;
        }

        public Category get_Item(BuiltInCategory category)
        {
            return _document.GetCategory(new ElementId(category));
        }

        public IEnumerator GetEnumerator()
        {
            // Only the categories the model file uses or lists are enumerated, whereas Revit's
            // Categories holds every category of the document.
            return _document._categories.Values.ToList().GetEnumerator();
        }
    }

    public class Settings
    {
        private readonly Document _document;

        internal Settings(Document document)
        {
            _document = document;
        }

        public Categories Categories => new Categories(_document);
    }
}
