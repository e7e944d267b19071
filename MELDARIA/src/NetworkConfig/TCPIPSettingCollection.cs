/*
 * Holds the network settings of discovered devices as an observable list and sorts them into
 * available and unavailable lists passed in by the caller. CheckNetworkArea tests whether each
 * local entry can be reached from its PC adapter, and RemoveConflict drops wide-area entries whose
 * address is also used by a local entry. The static CheckConflict and the instance CheckDeviceID
 * move entries with clashing addresses or unit IDs to the unavailable list. Each check returns
 * false when it marks something unavailable. Changes found during a scan are applied afterwards,
 * because a collection cannot be modified while it is being enumerated.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using MELDARIA.WPFHelper;

namespace MELDARIA.NetworkConfig
{
    /// <summary>obvs[܂ލۂɂw̃\bhɁC̒Œʒm[VM</summary>
    public class TCPIPSettingCollection : ObservableCollection<TCPIPSettingInfo> 
    {
        /// <summary>ObservableCollectionɉϊʒm</summary>
        /// <remarks>ObservableCollectionɉϊʒm</remarks>
        public void NotifyChange()
        {
            // A Reset event makes bound views re-read the whole list, which is used after several
            // adds and removes.
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e
                = new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset);
            this.OnCollectionChanged(e);
        }

        /// <summary>[NWLAɑՃ`Ĺĉ\ł邩`FbN</summary>
        /// <remarks>PCɂ|[gL̃GÕ[NWLAɑՃ`ꍇ͎gpłC[g|[ggpƂłȂ̂$</remarks>
        /// <param name="lstAvailable">PCIfoCẌꗗ</param>
        /// <param name="lstUnavailable">PCfoCẌꗗ</param>
        /// <returns>true:[NWLAɑÍ</returns>
        public bool CheckNetworkArea(TCPIPSettingCollection lstAvailable, TCPIPSettingCollection lstUnavailable)
        {
            bool bRet = true;
            foreach (TCPIPSettingInfo esiInfo in this)
            {
                // Wide-area entries are accepted without any address test.
                if (esiInfo.IsWideArea)
                {//LG
                    if (!lstAvailable.Contains(esiInfo))
                    {
                        lstAvailable.Add(esiInfo);
                    }
                }
                else
                {
                    // IPHelper turns the addresses into numbers so that subnets can be compared
                    // with bitwise AND.
                    long ulDeviceAddress = IPHelper.GetValueOfIPAddress(esiInfo.HostAddress);
                    long ulDeviceMask = IPHelper.GetValueOfIPAddress(esiInfo.SubnetMask);
                    long ulDeviceGW = IPHelper.GetValueOfIPAddress(esiInfo.DefaultGW);
                    long ulNICAddress = IPHelper.GetValueOfIPAddress(esiInfo.NICAddress);
                    long ulNICMask = IPHelper.GetValueOfIPAddress(esiInfo.NICIPv4Mask);

                    bool hItFlag1 = false;    //BQƂc łȉ^
                    // fobOSELVfobO\TOAiѤóLAȂꍇPCɂiɓhƍ쐬
                    if ((ulDeviceAddress & ulNICMask) == (ulNICAddress & ulNICMask))
                        hItFlag1 = true;
                    
                    // Second test: the adapter lies in the device's own subnet under the device's
                    // mask, or the device's gateway value is 0.
                    bool hItFlag2 = false;    //BQƂcPpPT05łȉ^
                    if ((ulDeviceAddress & ulDeviceMask) == (ulNICAddress & ulDeviceMask)) 
                    {//fobNWApv̏Ƃ
                        hItFlag2 = true;
                    }
                    else if (ulDeviceGW == 0)
                    {//fobNWApvA||NVXebgt^
                        hItFlag2 = true;
                    }

                    // Both tests must pass. An entry that fails is marked unavailable only if its
                    // system name equals the fixed name; otherwise it goes to neither list.
                    if (hItFlag1 == true && hItFlag2 == true)
                    {
                        if (!lstAvailable.Contains(esiInfo))
                        {
                            lstAvailable.Add(esiInfo);
                        }
                    }
                    else if(esiInfo.SystemName.CompareTo("DP-SP3") == 0)
                    {
                        if(!lstUnavailable.Contains(esiInfo))
                        {
                            lstUnavailable.Add(esiInfo);
                        }
                        bRet = false;
                    }
                }
            }
            return bRet;
        }
        /// <summary>͋Ƀlbg[Nɑť̂폜</summary>
        /// <remarks>͋Ƀlbg[Nɑس</remarks>
        /// <param name="lstAvailable">PCIfoCẌꗗ</param>
        /// <param name="lstUnavailable">PCfoCẌꗗ</param>
        public void RemoveConflict(TCPIPSettingCollection lstAvailable, TCPIPSettingCollection lstUnavailable)
        {
            // Matches are collected first and removed afterwards, since removing from this
            // collection inside its own foreach would throw.
            List<TCPIPSettingInfo> lstLWANDelete = new List<TCPIPSettingInfo>();
            foreach (TCPIPSettingInfo esi1 in this)
            {
                if(esi1.IsWideArea)
                {
                    IPAddress ad1 = esi1.HostAddress; 
                    foreach (TCPIPSettingInfo esi2 in this)
                    {
                        // A wide-area entry is dropped when a non-wide-area entry has the same
                        // host address, and the local entry stays.
                        if ((esi1 != esi2)
                            && ad1.Equals(esi2.HostAddress)
                            && !esi2.IsWideArea)
                        {
                            lstLWANDelete.Add(esi1);
                            break;
                        }
                    }
                }
            }
            // Each dropped entry is removed from this collection and from whichever list holds it.
            foreach (TCPIPSettingInfo esi in lstLWANDelete)
            {
                this.Remove(esi);
            }
            foreach (TCPIPSettingInfo esi in lstLWANDelete)
            {
                lstAvailable.Remove(esi);
            }
            foreach (TCPIPSettingInfo esi in lstLWANDelete)
            {
                lstUnavailable.Remove(esi);
            }
        }

        /// <summary>LANȃIP͂ĂȂ邩`FbN</summary>
        /// <remarks>IPAddressŋẮC͂ƂȈ̈ꗗ肷</remarks>
        /// <param name="lstAvailable">PCIfoCẌꗗ</param>
        /// <param name="lstUnavailable">PCfoCẌꗗ</param>
        /// <returns>bool false̎fobOɖIPAddres 񕪂</returns>
        public static bool CheckConflict(TCPIPSettingCollection lstAvailable, TCPIPSettingCollection lstUnavailable)
        {
            bool bRet = true;
            TCPIPSettingCollection lstCopy = new TCPIPSettingCollection();
            // Empties lstAvailable into a working copy, so every entry that was available is
            // judged again.
            while (lstAvailable.Count > 0)
            {
                TCPIPSettingInfo esi = lstAvailable[0];
                lstCopy.Add(esi);       //R[piȂ𒼐ڑsƃGNZveBmU
                lstAvailable.RemoveItem(0);
            }
            List<TCPIPSettingInfo> lstDelete = new List<TCPIPSettingInfo>();
            foreach (TCPIPSettingInfo esi1 in lstCopy)
            {
                IPAddress ad1 = esi1.HostAddress;
                IPAddress nicad1 = esi1.NICAddress;
                foreach (TCPIPSettingInfo esi2 in lstCopy)
                {
                    // Two entries clash when they share a host address and, unless the outer
                    // entry's adapter address is null, an adapter address too. An entry is marked
                    // only on its own outer pass, so a match found both ways marks both entries.
                    if (esi1 != esi2
                        && ad1.Equals(esi2.HostAddress)
                        && (nicad1 == null || nicad1.Equals(esi2.NICAddress)) //nicad̓VXebgtΉ NullROǉ
                        )
                    {
                        if (!lstDelete.Contains(esi1))
                        {
                            lstDelete.Add(esi1);
                        }
                    }
                }
            }
            // Clashing entries move to the unavailable list, and any clash makes the result false.
            foreach (TCPIPSettingInfo esi in lstDelete)
            {
                lstCopy.Remove(esi);
                if(!lstUnavailable.Contains(esi))
                {
                    lstUnavailable.Add(esi);
                }
                bRet = false;//ݔlbg[NɑسuȂ||ۂ̎s
            }
            // Remaining entries return to lstAvailable only if their system name equals the fixed
            // name; the others leave both lists.
            while (lstCopy.Count > 0)
            {
                TCPIPSettingInfo esi = lstCopy[0];
                if(esi.SystemName.CompareTo("DP-SP3") == 0)
                {
                    lstAvailable.Add(esi);       //R[piȂ𒼐ڑsƃGNZveBmU
                }
                lstCopy.RemoveItem(0);
            }
            // Reset is raised on both lists only when a clash was found.
            if (!bRet)      //AvailableR[Xlς
            {
                lstAvailable.NotifyChange();
                lstUnavailable.NotifyChange();
            }
            return bRet;
        }
        /// <summary>DpcldݒiVXebg^͋ꖼiVXebg^RVXebgݒںݒŹzpł邩ȉ`FbNj</summary>
        /// <remarks>fBrdpcldݒ/̓l䂦RVXebgng߂̊mFŏؖĂ邩`FbN</remarks>
        /// <param name="lstAvailable">PCIfoCẌꗗ</param>
        /// <param name="lstUnavailable">PCfoCẌꗗ</param>
        /// <returns>boo݂̎CvpeB͋͂ȂɑݔĂꍇfoCXOɖ</returns>
        public bool CheckDeviceID(TCPIPSettingCollection lstAvailable, TCPIPSettingCollection lstUnavailable)
        {
            bool bRet = true;
            List<TCPIPSettingInfo> lstDelete = new List<TCPIPSettingInfo>();
            foreach (TCPIPSettingInfo esi1 in this)
            {
                int n16ID1 = esi1.UnitID;
                foreach (TCPIPSettingInfo esi2 in this)
                {
                    // Two entries clash when they share both UnitID and SystemName, and each is
                    // marked on its own outer pass.
                    if (esi1 != esi2
                        && (n16ID1 == esi2.UnitID)
                        && esi1.SystemName == esi2.SystemName
                        && !lstDelete.Contains(esi1))
                    {
                        lstDelete.Add(esi1);
                    }
                }
            }
            foreach (TCPIPSettingInfo esi in this)
            {
                // An entry is available only if its UnitID is positive and it has no clash. For
                // example, two entries with ID 3 in one system and an entry with ID 0 all go to
                // the unavailable list.
                if (esi.UnitID > 0 && !lstDelete.Contains(esi))
                {
                    if (!lstAvailable.Contains(esi))
                    {
                        lstAvailable.Add(esi);       //R[piȂ𒼐ڑsƃGNZveBmU
                    }
                }
                else
                {
                    if (!lstUnavailable.Contains(esi))
                    {
                        lstUnavailable.Add(esi);       //R[piȂ𒼐ڑsƃGNZveBmU
                    }
                    bRet = false;
                }
            }
            if (!bRet)      //AvailableR[Xlς
            {
                lstAvailable.NotifyChange();
                lstUnavailable.NotifyChange();
            }
            return bRet;
        }
    }
}
