/*
 * Holds Instruction objects in an untyped ArrayList and acts as its own IComparer, so that Sort
 * orders them by InstructionType first and by AppName where the types are equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Dorvinor.Provisioning
{
    public class InstructionCollection : IComparer
    {
        private ArrayList m_oList;

        public InstructionCollection()
        {
            m_oList = new ArrayList();   
        }

        public int Count
        {
            get { return m_oList.Count; }
        }

        public Instruction this [int index]
        {
            get { return (Instruction)m_oList[index]; }
        }

        public void Add(Instruction instruction)
        {
            m_oList.Add(instruction);
        }

        public IEnumerator GetEnumerator()
        {
            return m_oList.GetEnumerator();
        }

        public void Sort()
        {
            m_oList.Sort(this);
        }

        /// <summary>
        /// Both arguments are cast to Instruction, so any other object in the list makes Sort
        /// throw. For example, two items with type "A" tie on type, and then AppNames "x" and "y"
        /// give a negative result.
        /// </summary>
        public int Compare(Object x, Object y)
        {
            Instruction i1 = (Instruction)x;
            Instruction i2 = (Instruction)y;

            int nSortOrder = String.Compare(i1.InstructionType, i2.InstructionType);

            if (nSortOrder != 0)
            {
                return nSortOrder;
            }
            else
            {
                return String.Compare(i1.AppName, i2.AppName);
            }
        }
    }
}
