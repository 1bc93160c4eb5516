/*
 * Builds binary command messages for the debugger connection. BeginBatchCommand writes a header
 * whose size and count fields are placeholders. AddCommand and the other Add methods then append
 * sub-commands, each adding one to mCmdCount. EndBatchCommand fills in the header fields and
 * returns the builder's own buffer. Fetch sub-commands drain the pending request lists of the
 * instance, watch, array, structure, texture and buffer managers reached through m_debugger.
 * MakeBreakpointCommand goes through BuildCmd instead, framing a single standalone command in a
 * fresh buffer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SolbeTec.GMDebug.Debugger.Types;
using SolbeTec.GMDebug.Loading;
using SolbeTec.GMDebug.Utils;

namespace SolbeTec.GMDebug.Debugger;

internal sealed class CmdBuilder : IDisposable
{
    public CmdBuilder(GMDebugger _debugger)
    {
        m_debugger = _debugger;
        // One buffer is owned by this builder for all batches and is released in Dispose.
        mBuffer    = new DataBuffer();
    }

    public void Dispose()
    {
        mBuffer.Dispose();
    }

    public int CmdCount => mCmdCount;

    public void BeginBatchCommand()
    {
        mbBatchCommandStarted = true;
        var packet = new SNetwork_Packet();
        // Rewinding to 0 makes each batch start over the previous batch's bytes. The header layout
        // is: marker, header size, total size, command id, then the sub-command count.
        mBuffer.Tell = 0;
        mBuffer.Write(0xBE11C0DEu);
        mBuffer.Write((uint)Marshal.SizeOf(packet));
        // Remembered so EndBatchCommand can come back and write the total size once it is known.
        mSizeOffset = mBuffer.Tell;

        //totalSize
        mBuffer.Write(0u);
        //commandID
        mBuffer.Write((uint)eNetworkCommand.eBatchCommand);

        //start writing cmd count.
        mCmdCountOffset = mBuffer.Tell;
        mCmdCount = 0;
        // Reserves the count slot; EndBatchCommand overwrites it with the final number of
        // sub-commands.
        mBuffer.Write((float)mCmdCount);
    }

    public DataBuffer EndBatchCommand()
    {
        mbBatchCommandStarted = false;

        // Writing began at position 0, so the current position is the length of the whole batch,
        // header included.
        var cachedTell = mBuffer.Tell;

        //rewrite total size
        mBuffer.Tell = mSizeOffset;
        mBuffer.Write((uint)cachedTell);

        //rewrite cmd count.
        mBuffer.Tell = mCmdCountOffset;
        // mCmdCount counts only sub-commands that were actually written; empty fetch lists add
        // nothing.
        mBuffer.Write((uint)mCmdCount);

        //finish
        mBuffer.Tell = cachedTell;

        // This is the builder's own buffer, not a copy, so its bytes are overwritten when
        // BeginBatchCommand is next called.
        return mBuffer;
    }

    private delegate void CmdWriteDel(DataBuffer buff);

    /// <summary>
    /// Frames one command with the same header layout as a batch. The delegate writes its payload
    /// right after the command id, and the total size is then written back from the final position.
    /// </summary>
    private static DataBuffer BuildCmd(eNetworkCommand cmd, CmdWriteDel _writeDel)
    {
        var packet = new SNetwork_Packet();
        var packetSize = Marshal.SizeOf(packet);
        var msg = new DataBuffer(packetSize);
        msg.Tell = 0;
        msg.Write(0xBE11C0DEu);
        msg.Write((uint)packetSize);

        //totalSize
        var totalSizeOffset = msg.Tell;
        msg.Write(0u);

        //commandID
        msg.Write((uint)cmd);
        // Everything the delegate writes counts toward the total size written back below.
        _writeDel(msg);

        //finish
        var tell = msg.Tell;
        msg.Tell = totalSizeOffset;
        msg.Write((uint)tell);
        msg.Tell = tell;
        return msg;
    }

    public static DataBuffer MakeBreakpointCommand(List<SBreakpoint> _bplist)
    {
        var dataBuffer = BuildCmd(
            eNetworkCommand.eStartBreakpoint,
            _buff =>
            {
                // Payload: the breakpoint count, then for each breakpoint its address as a
                // pointer-sized value, its on flag, and a length-prefixed byte block.
                _buff.Write((uint)_bplist.Count);
                for (var i = 0;i < _bplist.Count;i++)
                {
                    _buff.WritePtr(_bplist[i].address);
                    _buff.Write((uint)_bplist[i].on);
                    if (_bplist[i].vmBuffer is null)
                    {
                        // A breakpoint without a vmBuffer is sent with a length of 0 and no bytes
                        // following.
                        uint nullbufferSize = 0;
                        _buff.Write(nullbufferSize);
                    }
                    else
                    {
                        _buff.Write((uint)_bplist[i].vmBuffer.Length);
                        _buff.Write(_bplist[i].vmBuffer);
                    }
                }
            }
        );

        return dataBuffer;
    }

    public void AddCommand(eNetworkCommand _cmd)
    {
        // Each case drains one manager's pending requests; a command not listed here adds nothing
        // to the batch.
        switch (_cmd)
        {
            case eNetworkCommand.eGetJSInstanceData:
                AddFetchListCmd(_cmd, GetJSInstance, m_debugger.InstanceMan.GetJSFetchList());
                break;
            case eNetworkCommand.eGetFlexPanelInstanceData:
                AddFetchListCmd(_cmd, GetFlexPanelInstance, m_debugger.InstanceMan.GetFlexPanelFetchList());
                break;
            case eNetworkCommand.eGetInstanceData:
                AddFetchListCmd(_cmd, GetInstance, m_debugger.InstanceMan.GetFetchList());
                break;
            case eNetworkCommand.eGetWatches:
                var watchList = m_debugger.m_watchManager.GetFetchList();
                AddFetchListCmd(_cmd, GetWatch, watchList);
                break;
            case eNetworkCommand.eGetArrays:
                AddFetchListCmd(_cmd, GetArray, m_debugger.ArrayMan.GetFetchList());
                break;
            case eNetworkCommand.eGetStructures:
                AddFetchListCmd(_cmd, GetStructure, m_debugger.StructureManager.GetFetchList());
                break;
            case eNetworkCommand.eGetTextures:
                var fetchData = new SFetchData();
                // Textures are requested one at a time: only the next pending texture fetch goes
                // into this batch, and nothing is added when none is pending.
                if (m_debugger.TextureMan.GetNextFetch(ref fetchData))
                {
                    AddFetchListCmd(_cmd, GetTexture, new List<SFetchData>(1) { fetchData });
                    Console.WriteLine("Sending tex fetch: type:{0} id:{1}",fetchData.type,fetchData.id);
                }
                break;
            case eNetworkCommand.eGetBuffers:
                AddFetchListCmd(_cmd, GetBuffer, m_debugger.BufferMan.GetFetchList());
                break;
        }
    }

    delegate void WriteFetchDataDel(SFetchData _item);

    /// <summary>
    /// Writes the command id, the item count, then each item's fields through _writeDel. An empty
    /// list writes nothing and leaves mCmdCount unchanged.
    /// </summary>
    private void AddFetchListCmd(eNetworkCommand _cmd, WriteFetchDataDel _writeDel, List<SFetchData> _fetchList)
    {
        if (_fetchList.Count > 0)
        {
            mCmdCount++;
            mBuffer.Write((uint)_cmd);
            mBuffer.Write((uint)_fetchList.Count);
            for (var i = 0;i < _fetchList.Count;i++)
            {
                _writeDel(_fetchList[i]);
            }

            // FetchList.GetItems returns the manager's live list, so clearing it here empties that
            // manager's pending queue and keeps the same requests out of the next batch.
            _fetchList.Clear();
        }
    }

    public void AddGetUpdateCommand(int _flags)
    {
        mCmdCount++;
        mBuffer.Write((uint)eNetworkCommand.eGetUpdate);
        mBuffer.Write((uint)_flags);
    }

    public void AddPingCommand(uint _sendID, int _flags)
    {
        mCmdCount++;
        mBuffer.Write((uint)eNetworkCommand.ePing);
        mBuffer.Write(_sendID);
        mBuffer.Write((uint)_flags);
    }

    public void AddPokeStructureCommand(eDSType _dsType, int _dsIndex, int _posX, int _posY, RValue _rval)
    {
        mCmdCount++;
        mBuffer.Write((uint)eNetworkCommand.ePokeStructure);
        mBuffer.Write((uint)_dsType);
        mBuffer.Write((uint)_dsIndex);
        mBuffer.Write((uint)_posX);
        mBuffer.Write((uint)_posY);
        // A kind of 1 sends the string payload; every other kind sends the numeric value.
        mBuffer.Write(_rval.kind);
        if (_rval.kind == 1u)
            mBuffer.Write(_rval.str);
        else
            mBuffer.Write(_rval.val);
    }

    public void AddGetSelectedInstanceCommand()
    {
        mCmdCount++;
        mBuffer.Write((uint)eNetworkCommand.eGetSelectedInstance);
    }

    /// <summary>
    /// Each per-item writer below emits the fields one fetch kind needs. A structure fetch sends
    /// its type, its index and its start index.
    /// </summary>
    private void GetStructure(SFetchData _item)
    {
        mBuffer.Write((uint)_item.type);
        mBuffer.Write(_item.id);
        mBuffer.Write((uint)_item.startIndex);
    }

    private void GetInstance(SFetchData _item)
    {
        mBuffer.Write(_item.id);
    }

    private void GetJSInstance(SFetchData _item)
    {
        mBuffer.Write(_item.jsID);
    }
    
    private void GetFlexPanelInstance(SFetchData _item)
    {
        // Flex panel nodes are keyed by the 64-bit jsID field, which is the field the ulong
        // SFetchData constructor fills.
        mBuffer.Write(_item.jsID);
    }

    private void GetTexture(SFetchData _item)
    {
        mBuffer.Write(_item.id);
        mBuffer.Write((uint)_item.type);
    }

    private void GetBuffer(SFetchData _item)
    {
        mBuffer.Write(_item.id);
        mBuffer.Write((uint)_item.startIndex);
    }

    private void GetArray(SFetchData _item)
    {
        // Arrays are identified by a pointer-sized id rather than the 32-bit id field.
        mBuffer.WritePtr(_item.arrayID);
        mBuffer.Write((uint)_item.startIndex);
    }

    private void GetWatch(SFetchData _item)
    {
        mBuffer.Write(_item.id);
        mBuffer.Write(_item.vmBytes);
    }

    private readonly DataBuffer mBuffer;

    private GMDebugger m_debugger;

    private bool mbBatchCommandStarted;
    /// <summary>
    /// Position of the total-size slot in mBuffer, set by BeginBatchCommand.
    /// </summary>
    private int mSizeOffset;

    private int mCmdCountOffset;
    /// <summary>
    /// Number of sub-commands appended since BeginBatchCommand.
    /// </summary>
    private int mCmdCount;
}
