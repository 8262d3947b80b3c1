/*
 * Three serializable binding kinds: None, ByType and ByGuid, in declaration order.
 */
using System;
namespace FenreRix.Parts
{
    [Serializable]
    public enum TypeOfBinding
      {
          None,
          ByType,
          ByGuid 
      }
}
