/*
 * Defines an id-and-name pair for a category, plus static properties that build the fixed
 * categories from Category enum values and resource strings. The fields are set only through the
 * constructor's private setters, so a pair cannot change after creation, and ToString returns the
 * name so lists of them display by name.
 */
using System.Resources;

namespace GarraNor
{
    public class CategoryObject
    {
        int _id;
        public CategoryObject(int id, string name)
        {
            setId(id);
            setName(name);
        }
        private void setId(int val)
        {
            _id = val;
        }
        public int Id
        {
            get { return _id; }
        }

        private void setName(string val)
        {
            _name = val;
        }
        string _name;
        public string Name
        {
            get { return _name; }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public sealed class CategoryObjects
    {
        public CategoryObjects() { }
        /// <summary>
        /// Each read builds a new instance, so two reads are different objects; compare them by Id.
        /// </summary>
        public static CategoryObject Document
        {
            get { return new CategoryObject((int)Category.Document, ResourceStrings.CategoryObjectDocument); }
        }
        public static CategoryObject Image
        {
            get { return new CategoryObject((int)Category.Image, ResourceStrings.CategoryObjectImage); }
        }
        public static CategoryObject Music
        {
            get { return new CategoryObject((int)Category.Music, ResourceStrings.CategoryObjectMusic); }
        }
        public static CategoryObject Video
        {
            get { return new CategoryObject((int)Category.Video, ResourceStrings.CategoryObjectVideo); }
        }
        public static CategoryObject Other
        {
            get { return new CategoryObject((int)Category.Other, ResourceStrings.CategoryObjectOther); }
        }
    }
}
