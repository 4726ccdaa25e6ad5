/*
 * Pairs a name with a value of any type, ordered and displayed by the name alone, so lists of
 * pairs sort and show by name. NameValuePair fixes the value type to object and adds the
 * non-generic comparison, which expects another NameValuePair.
 */
using System;

namespace TaldaRio
{
    public class TNameValuePair<T> : IComparable<TNameValuePair<T>>
    {
        public TNameValuePair(string strName, T oValue)
        {
            m_strName = strName;
            m_oValue = oValue;
        }

        public override string ToString()
        {
            return m_strName;
        }

        public int CompareTo(TNameValuePair<T> obj)
        {
            return m_strName.CompareTo(obj.m_strName);
        }

        public string m_strName;
        public T m_oValue;
    } // NameValuePair class

    public class NameValuePair : TNameValuePair<object>, IComparable
    {
        public NameValuePair(string strName, object oValue) :
            base(strName, oValue) { }

        public int CompareTo(object obj)
        {
            return m_strName.CompareTo((obj as NameValuePair).m_strName);
        }
    }

}
