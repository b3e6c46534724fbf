/*
 * Keeps a selection flag for each weight inherited from a Standard, so a local copy of a global
 * standard can mark which of its weights are in use. The copying constructor starts with every
 * weight selected. The default one leaves the flag array empty, so nothing reads as selected.
 */
using System;

namespace CALTADEX.Port.D
{
    class CLocalStandard : Standard
    {
        protected CArray<bool> weights_used = new CArray<bool>();

        public CLocalStandard() : base()
        {
        }

        public CLocalStandard(Standard pGlobalStd) : base(pGlobalStd)
        {
            weights_used.SetSize(weights.GetSize());
           
            for (int i = 0; i < weights_used.GetSize(); i++)
            {
                weights_used[i] = true;
            }
        }

        /// <summary>
        /// False for any index outside the flag array instead of throwing.
        /// </summary>
        public bool GetWeightUsed(int index)
        {
            return weights_used.GetSize() > index && (index) >= 0
                        && weights_used[index];
        }

        /// <summary>
        /// First selected weight in array order, or -1 when none is selected;
        /// GetBottomSelectedWeight scans from the end instead.
        /// </summary>
        public double GetTopSelectedWeight()
        {
            double topMWSelected = -1.0f;
            for (int i = 0; i < weights_used.GetSize(); i++)
            {
                if (weights_used[i])
                {
                    topMWSelected = weights[i];
                    break;
                }
            }

            return topMWSelected;
        }

        public double GetBottomSelectedWeight()
        {
            double bottomMWSelected = -1.0f;
            for (int i = weights_used.GetSize() - 1; i >= 0; i--)
            {
                if (weights_used[i])
                {
                    bottomMWSelected = weights[i];
                    break;
                }
            }

            return bottomMWSelected;
        }

        public void SetAllWeightsUnused()
        {
            for (int i = 0; i < weights_used.GetSize(); i++)
            {
                weights_used[i] = false;
            }
        }

        /// <summary>
        /// Selects every weight within 0.0001 of the value, so duplicates are all marked; a value
        /// matching none changes nothing.
        /// </summary>
        public void SetWeightUsed(float weight)
        {
            for (int i = 0; i < weights.GetSize(); i++)
            {
                if (Math.Abs(weights[i] - weight) < 0.0001)
                {
                    weights_used[i] = true;
                }
            }
        }
    }
}
