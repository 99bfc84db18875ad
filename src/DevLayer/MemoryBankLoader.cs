/*
 * Resolves named data-container fields through a memory-bank layout and turns them into numeric
 * read and write requests sent through the communication manager. Two layouts are held, preferred
 * and custom, and CurrentMemoryLayout picks which one MemoryLayout returns for every lookup.
 * Callers' result handlers are kept per transaction id once the manager assigns one, and
 * CommManagerOnDataChanged routes each matching reply to them. For big-endian layouts, bytes are
 * reversed on the way out in DataContainerWrite and again on the way back in, per element or as a
 * whole block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommLayer;
using CommLayerInterface;
using DeviceLayerInterface;
using DevLayer.Properties;
using FileHandler.MemoryMap;

namespace DevLayer
{
    public class MemoryBankLoader : IMemoryBankLoader
    {
        #region fields
        private readonly ICommunicationManager _commManager;
        /// <summary>
        /// Maps a transaction id to the caller handlers waiting for its reply; an entry is added
        /// when the id is assigned and removed after the first reply with that id.
        /// </summary>
        private readonly Dictionary<int, EventHandler<DataChangedEventArgs>> _handlers = new Dictionary<int, EventHandler<DataChangedEventArgs>>();
        private MemoryMapper _preferredMemoryLayout = null;
        private MemoryMapper _customMemoryLayout = null;
        private MemoryLayoutSwitch _currentMemoryLayout;
        #endregion fields

        #region constructor
        public MemoryBankLoader(ICommunicationManager commManager)
        {
            _commManager = commManager;
            // Goes through the property, so MemoryLayoutChanged is raised, but no subscriber can
            // be attached yet.
            CurrentMemoryLayout = MemoryLayoutSwitch.Preferred;
        }
        #endregion constructor

        public MbFileSource PreferredMemoryBankSource { get; set; }

        public String CustomMemoryBankFileName { get; set; }

        #region public methods

        #region Manage Memory Bank Source

        /// <summary>
        /// Setting raises MemoryLayoutChanged every time, even when the value does not change.
        /// </summary>
        public MemoryLayoutSwitch CurrentMemoryLayout
        {
            get { return _currentMemoryLayout; }
            set
            {
                _currentMemoryLayout = value;
                OnMemoryLayoutChanged();
            }
        }

        /// <summary>
        /// Yields null until the selected layout has been loaded, which makes the command methods
        /// return false.
        /// </summary>
        public MemoryMapper MemoryLayout => CurrentMemoryLayout == MemoryLayoutSwitch.Preferred
            ? _preferredMemoryLayout
            : _customMemoryLayout;

        /// <summary>
        /// Builds a new preferred layout from the file content; listeners are told only if the
        /// preferred layout is active and fireEvents is set.
        /// </summary>
        public void LoadMbFileAsPreferred(string fileContent, bool isEncrypted, MbFileSource source, bool fireEvents = true)
        {
            
            _preferredMemoryLayout = null;
            _preferredMemoryLayout = new MemoryMapper();

            _preferredMemoryLayout.Initialize(fileContent);

            PreferredMemoryBankSource = source;

            //Maybe we don't need to fire the events now if we don't show the Memory Bank file anymore.
            //But: No limitation of Guid to ID
            if (_currentMemoryLayout == MemoryLayoutSwitch.Preferred && fireEvents)
                OnMemoryLayoutChanged();
        }

        /// <summary>
        /// Loads the built-in layout from resources as the preferred one and always notifies when
        /// the preferred layout is active.
        /// </summary>
        public void LoadDefaultMb0()
        {
            _preferredMemoryLayout = null;
            _preferredMemoryLayout = new MemoryMapper();

            _preferredMemoryLayout.Initialize(Resources.DefaultMb0Layout);
            PreferredMemoryBankSource = MbFileSource.WmDefault;

            //Maybe we don't need to fire the events now if we don't show the Memory Bank file anymore.
            //But: No limitation of Guid to ID
            if (_currentMemoryLayout == MemoryLayoutSwitch.Preferred)
                OnMemoryLayoutChanged();
        }

        /// <summary>
        /// Unlike the preferred loaders, this builds the layout from a file path and records that
        /// path afterwards; the event fires only if the custom layout is active.
        /// </summary>
        public void LoadMbFileAsCustom(string filePath, bool isEncrypted)
        {
            _customMemoryLayout = null;
            _customMemoryLayout = new MemoryMapper();
            _customMemoryLayout.Initialize(filePath, isEncrypted);

            CustomMemoryBankFileName = filePath;

            //We don't need to switch layouts.
            if (_currentMemoryLayout == MemoryLayoutSwitch.Custom) OnMemoryLayoutChanged();
        }
        #endregion Manage Memory Bank Source

        #region Manage Commands
        /// <summary>
        /// Returns false without sending anything if no layout is active or the field is unknown;
        /// true only means the request was handed to the manager.
        /// </summary>
        public Boolean DataContainerRead(NetworkLayout.NetworkNode node, String dc,
            String fieldName,
            EventHandler<DataChangedEventArgs> handler = null,
            EventHandler<TransactionIdAssignedEventArgs> transactionAssignedEventHandler = null)
        {
            if (MemoryLayout == null) return false;

            if (!MemoryLayout.ItemExists(dc, fieldName)) return false;

            var memoryBankItem = MemoryLayout.GetItem(dc, fieldName);
            if (memoryBankItem == null) return false;

            // Reads the whole field: the length is element count times element size, e.g. 4
            // elements of 2 bytes request 8 bytes.
            _commManager.DataContainerRead(node,
                (UInt16)memoryBankItem.DC,
                (Byte)memoryBankItem.Addr,
                (Byte)(memoryBankItem.Count * memoryBankItem.Size),
                CommManagerOnDataChanged,
                transactionId =>
                {
                    // The handler is stored only once the manager reports the transaction id, so
                    // the reply can be matched to it.
                    if (handler != null) SetHandler(transactionId, handler);
                    transactionAssignedEventHandler?.Invoke(this, new TransactionIdAssignedEventArgs(transactionId));
                });
            return true;
        }

        /// <summary>
        /// Sends the bytes exactly as given, with no endian reversal, and only if their length
        /// equals the full field size.
        /// </summary>
        public Boolean DataContainerWriteArray(NetworkLayout.NetworkNode node, String dc, String fieldName, Byte[] data,
            EventHandler<DataChangedEventArgs> handler = null)
        {
            if (MemoryLayout == null) return false;
            if (!MemoryLayout.ItemExists(dc, fieldName)) return false;

            var memoryBankItem = MemoryLayout.GetItem(dc, fieldName);

            if (memoryBankItem == null) return false;
            if (memoryBankItem.Count * memoryBankItem.Size != data.Count()) return false;

            _commManager.DataContainerWrite(node,
                (UInt16)memoryBankItem.DC,
                (Byte)memoryBankItem.Addr,
                data,
                CommManagerOnDataChanged,
                transactionId =>
                {
                    if (handler != null) SetHandler(transactionId, handler);
                });
            return true;
        }

        /// <summary>
        /// Accepts data of any length for the field; on big-endian layouts the bytes are reordered
        /// before sending.
        /// </summary>
        public Boolean DataContainerWrite(NetworkLayout.NetworkNode node, String dc, 
                                            String fieldName, 
                                            Byte[] data,
                                            EventHandler<DataChangedEventArgs> handler = null)
        {
            if (MemoryLayout == null) return false;
            if (!MemoryLayout.ItemExists(dc, fieldName)) return false;

            var memoryBankItem = MemoryLayout.GetItem(dc, fieldName);
            if (memoryBankItem == null) return false;

            byte[] wrData = data;

            // Wenn alle Items einzeln geschrieben werden sollen, muss die Reihenfolge umgedreht werden.
            if (MemoryLayout.BigEndian) {
                // With Size 2, Count 3 and data a b c d e f, each element is reversed in place,
                // giving b a d c f e; any other length falls to the whole-block reversal below.
                if (memoryBankItem.Count > 1 && memoryBankItem.Count * memoryBankItem.Size == wrData.Length) {
                    // Array soll einzeln geschrieben werden. Alle Elemente einmal umdrehen...
                    byte[] newData = new Byte[wrData.Length];
                    for (int i = 0; i < memoryBankItem.Count; i++) {
                        byte[] item = new Byte[memoryBankItem.Size];
                        Array.Copy(wrData, i * memoryBankItem.Size, item, 0, memoryBankItem.Size);
                        Array.Reverse(item);
                        Array.Copy(item, 0, newData, i * memoryBankItem.Size, memoryBankItem.Size);
                    }
                    wrData = newData;
                } else {
                    // Alle Daten umdrehen...
                    // A copy is reversed, so the caller's array stays as it was.
                    wrData = (byte[])data.Clone();
                    Array.Reverse(wrData);
                }
            }

            _commManager.DataContainerWrite(node,
                (UInt16)memoryBankItem.DC,
                (Byte)memoryBankItem.Addr,
                wrData,
                CommManagerOnDataChanged,
                transactionId =>
                {
                    if (handler != null) SetHandler(transactionId, handler);
                });
            return true;
        }
        #endregion Manage Commands

        #endregion public methods
        #region private methods
        /// <summary>
        /// Handles only replies whose transaction id has a registered handler; others are ignored
        /// here.
        /// </summary>
        private void CommManagerOnDataChanged(CommunicationMessage message)
        {
            if (_handlers.ContainsKey(message.TransactionId))
            {
                // The field is found again by its numeric DC and address in whichever layout is
                // active when the reply arrives.
                var memoryBankItem = MemoryLayout.GetItem((int)message.DC, (int)message.Addr);
                if (memoryBankItem == null) return;

                if (MemoryLayout.BigEndian)
                {
                    // Mirrors the reordering in DataContainerWrite, so a full-length reply is
                    // reversed element by element and anything else as one block, e.g. 1 2 3 4
                    // becomes 4 3 2 1.
                    if (memoryBankItem.Count > 1 && memoryBankItem.Count * memoryBankItem.Size == message.Data.Length)
                    {
                        // Daten wurden einzeln gelesen und müssen wieder zusammengefügt werden :-(
                        byte[] rdData = new Byte[message.Data.Length];
                        for (int i = 0; i < memoryBankItem.Count; i++)
                        {
                            byte[] item = new Byte[memoryBankItem.Size];
                            Array.Copy(message.Data, i * memoryBankItem.Size, item, 0, memoryBankItem.Size);
                            Array.Reverse(item);
                            Array.Copy(item, 0, rdData, i * memoryBankItem.Size, memoryBankItem.Size);
                        }
                        message.Data = rdData;
                    } else {
                        // Alle Daten mit einem Rutsch gelesen. Einfach die Daten insgesamt umdrehen...
                        Array.Reverse(message.Data);
                    }
                }

                // Every handler combined under this id gets the converted message.
                _handlers[message.TransactionId].Invoke(this, new DataChangedEventArgs(message));

                if(_handlers[message.TransactionId] != null)
                {
                    // Removing the delegate from itself leaves null, so the check below always
                    // drops the entry and each handler runs once.
                    _handlers[message.TransactionId] = (EventHandler<DataChangedEventArgs>)Delegate.Remove(_handlers[message.TransactionId], _handlers[message.TransactionId]);
                }

                if (_handlers[message.TransactionId] == null)
                    _handlers.Remove(message.TransactionId);
            }
        }

        /// <summary>
        /// A second registration for the same id is combined with the existing delegate rather than
        /// replacing it.
        /// </summary>
        private void SetHandler(int transactionId, EventHandler<DataChangedEventArgs> handler)
        {
            if (_handlers.ContainsKey(transactionId))
            {
                _handlers[transactionId] += handler;
                return;
            }

            _handlers.Add(transactionId, handler);
        }

        #region Events
        public event EventHandler MemoryLayoutChanged;

        /// <summary>
        /// A new empty EventArgs is sent; subscribers must read MemoryLayout themselves to see the
        /// new layout.
        /// </summary>
        private void OnMemoryLayoutChanged() => MemoryLayoutChanged?.Invoke(this, new EventArgs());

        #endregion Events
        #endregion methods
    }
}
