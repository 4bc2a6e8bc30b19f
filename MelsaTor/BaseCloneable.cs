/*
 * Gives subclasses a reflective Clone. It makes a new instance of the runtime type through its
 * parameterless constructor, then copies each public field, cloning values whose type implements
 * ICloneable. Fields that are lists or dictionaries then have their cloneable elements or values
 * replaced by clones, by index or by key.
 */
using System;
using System.Reflection;
using System.Collections;

namespace MelsaTor
{
    public abstract class BaseCloneable : ICloneable
    {
        public object Clone()
        {
            var clone = Activator.CreateInstance(GetType());
            // Both field arrays come from the same type, so cloneFields[n] is the field matching
            // the one read at position n of the loop.
            var cloneFields = clone.GetType().GetFields();
            var n = 0;
            foreach (var fieldInfo in GetType().GetFields())
            {
                Type t = fieldInfo.FieldType.GetInterface("ICloneable", true);
                if (t != null)
                {
                    var c = (ICloneable) fieldInfo.GetValue(this);
                    cloneFields[n].SetValue(clone, c?.Clone());
                }
                else
                {
                    // Other values, including value types and non-cloneable references, are
                    // assigned as they are.
                    cloneFields[n].SetValue(clone, fieldInfo.GetValue(this));
                }

                t = fieldInfo.FieldType.GetInterface("IEnumerable", true);
                if (t != null && fieldInfo.GetValue(this) != null)
                {
                    var enumerable = (IEnumerable) fieldInfo.GetValue(this);
                    var u = cloneFields[n].FieldType.GetInterface("IList", true);
                    var v = cloneFields[n].FieldType.GetInterface("IDictionary", true);
                    var e = 0;
                    if (u != null)
                    {
                        var list = (IList) cloneFields[n].GetValue(clone);
                        if (ReferenceEquals(list, enumerable))
                        {
                            list = (IList) Activator.CreateInstance(list.GetType(), enumerable);
                            cloneFields[n].SetValue(clone, list);
                        }
                        foreach (var o in enumerable)
                        {
                            t = o?.GetType().GetInterface("ICloneable", true);
                            if (t != null)
                            {
                                var c = (ICloneable) o;
                                // e counts elements of the source, so each clone lands at the same
                                // index in the clone's list; non-cloneable elements stay as
                                // copied.
                                list[e] = c.Clone();
                            }
                            e++;
                        }
                    }
                    else if (v != null)
                    {
                        var dict = (IDictionary) cloneFields[n].GetValue(clone);
                        if (ReferenceEquals(dict, enumerable))
                        {
                            dict = (IDictionary) Activator.CreateInstance(dict.GetType(), enumerable);
                            cloneFields[n].SetValue(clone, dict);
                        }
                        e = 0;
                        foreach (DictionaryEntry o in (IDictionary) enumerable)
                        {
                            t = o.Value?.GetType().GetInterface("ICloneable", true);
                            if (t != null)
                            {
                                var c = (ICloneable) o.Value;
                                // Entries are replaced by key, so the dictionary keeps the
                                // source's keys.
                                dict[o.Key] = c.Clone();
                            }
                            e++;
                        }
                    }
                }
                n++;
            }
            return clone;
        }
    }

}
