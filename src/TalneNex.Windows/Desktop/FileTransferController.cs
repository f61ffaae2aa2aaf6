using TalneNex.Shared;
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalneNex.Desktop;

public sealed class FileTransferController:IDisposable{
 static string UiText(string text)=>TalneNex.App.Localizer.TranslateText(text);
 readonly Button _send=new(){Text="Enviar archivos…",AutoSize=true,Enabled=false};
 readonly Button _cancel=new(){Text="Cancelar transferencia",AutoSize=true,Enabled=false};
 readonly Label _status=new(){Text="Archivos: sin sesión",AutoSize=true,MaximumSize=new Size(540,0),Margin=new Padding(8)};
 readonly ProgressBar _progress=new(){Width=150,Height=22};
 readonly Form _owner;readonly HubConnection _hub;private readonly Func<FileOffer,Task<string?>>? _selectDestination;readonly List<IDisposable> _subscriptions=new();
 readonly Channel<Func<Task>> _queue=Channel.CreateUnbounded<Func<Task>>();
 volatile string? _session;volatile Outgoing? _outgoing;IncomingFile? _incoming;
 int _receiving,_generation;volatile bool _disposed;bool _sendingBatch;

 public bool RevealDuringTransfer{get;set;}=false;
 public FlowLayoutPanel Panel{get;}=new(){AutoSize=true,Dock=DockStyle.Bottom,Padding=new Padding(8),WrapContents=true};

 public FileTransferController(Form owner,HubConnection hub,Func<FileOffer,Task<string?>>? selectDestination=null){
  _owner=owner;_hub=hub;_selectDestination=selectDestination;
  Panel.Controls.AddRange(new Control[]{_send,_cancel,_progress,_status});
  _send.Click+=async(_,_)=>await ChooseAndSendAsync().ConfigureAwait(true);
  // The outgoing send is cancelled at once, but incoming cleanup is queued so it stays ordered
  // after any chunk already queued.
  _cancel.Click+=(_,_)=>{_outgoing?.Cancellation.Cancel();Enqueue(async()=>{if(_incoming is not null){await TryCancel(_incoming.Offer.TransferId).ConfigureAwait(false);CleanupIncoming();Report("Recepción cancelada");}});};
  _subscriptions.Add(_hub.On<FileOffer>("FileOffered",o=>Enqueue(()=>ReceiveOffer(o))));
  // These handlers only complete signals of the current outgoing transfer, matched by id. Stale
  // ids are ignored.
  _subscriptions.Add(_hub.On<string>("FileAccepted",id=>{if(_outgoing?.Id==id)_outgoing.Accepted.TrySetResult();}));
  _subscriptions.Add(_hub.On<string,long>("FileChunkAcknowledged",(id,offset)=>{if(_outgoing?.Id==id)_outgoing.Acks.Writer.TryWrite(offset);}));
  _subscriptions.Add(_hub.On<string>("FileSaved",id=>{if(_outgoing?.Id==id)_outgoing.Saved.TrySetResult();}));
  // The reply is the total bytes received so far, which the sender compares with its own count.
  _subscriptions.Add(_hub.On<string,long,byte[]>("FileChunk",(id,offset,data)=>Enqueue(async()=>{if(_incoming?.Offer.TransferId!=id)return;_incoming.Append(offset,data);Report($"Recibiendo {_incoming.Offer.Name}",_incoming.Received,_incoming.Offer.Length);await _hub.InvokeAsync("AcknowledgeFileChunk",id,_incoming.Received).ConfigureAwait(false);})));
  _subscriptions.Add(_hub.On<string,string>("FileComplete",(id,hash)=>Enqueue(async()=>{if(_incoming?.Offer.TransferId!=id)return;_incoming.Complete(hash);var saved=_incoming.Destination;CleanupIncoming();Report($"Guardado: {saved}",1,1);await _hub.InvokeAsync("ConfirmFileSaved",id).ConfigureAwait(false);})));
  _subscriptions.Add(_hub.On<string>("FileCancelled",id=>{if(_outgoing?.Id==id)_outgoing.Cancellation.Cancel();Enqueue(()=>{if(_incoming?.Offer.TransferId==id){CleanupIncoming();Report("Transferencia cancelada");}return Task.CompletedTask;});}));
  _ = Task.Run(PumpAsync);
 }
 /// <summary>
 /// Ending a session bumps the generation, which invalidates any offer still waiting on a
 /// destination.
 /// </summary>
 public void SetSession(string? session){_session=session;if(session is null){Interlocked.Increment(ref _generation);_outgoing?.Cancellation.Cancel();Enqueue(()=>{CleanupIncoming();return Task.CompletedTask;});}Report(session is null?"Archivos: sin sesión":"Archivos: listos para enviar o recibir");}
 void Enqueue(Func<Task> action){if(!_disposed)_queue.Writer.TryWrite(action);}
 async Task PumpAsync(){await foreach(var action in _queue.Reader.ReadAllAsync().ConfigureAwait(false)){try{await action().ConfigureAwait(false);}catch(Exception ex){if(_incoming is not null)await TryCancel(_incoming.Offer.TransferId).ConfigureAwait(false);CleanupIncoming();Report("Error al recibir: "+ex.Message);}}CleanupIncoming();}
 /// <summary>
 /// Everything that touches the incoming file runs here, one action at a time, so chunks,
 /// completion and cancellation never interleave. If an action throws, the remote side is asked to
 /// cancel and the partial file is cleaned up, and the loop keeps running. Once the writer is
 /// completed, a final cleanup runs.
 /// </summary>
 async Task ReceiveOffer(FileOffer offer){if(_session!=offer.SessionId||_receiving!=0||_outgoing is not null||!FileProtocol.IsSafeName(offer.Name)||offer.Length<0||offer.Length>FileProtocol.MaxFileSize){await TryCancel(offer.TransferId).ConfigureAwait(false);return;}var generation=_generation;Interlocked.Exchange(ref _receiving,1);Report($"Archivo ofrecido: {offer.Name}");
  // An offer is refused if any transfer is already active in either direction, if the name is not
  // safe, or if the length is negative or over 2147483648 bytes (2 GiB). The generation is
  // captured so that a session ending while the save dialog is open can be detected.
  string? destination;
  if(_selectDestination is not null)destination=await _selectDestination(offer).ConfigureAwait(false);
  else destination=await OnUi(()=>{using var dialog=new SaveFileDialog{Title=UiText("Recibir")+$" {offer.Name} ({offer.Length:N0} bytes) — "+UiText("elegí dónde guardar"),FileName=offer.Name,Filter=UiText("Todos los archivos")+"|*.*",OverwritePrompt=true,AddExtension=false,RestoreDirectory=true};return dialog.ShowDialog(_owner)==DialogResult.OK?dialog.FileName:null;}).ConfigureAwait(false);
  if(destination is null||generation!=_generation||_session!=offer.SessionId||_disposed){Interlocked.Exchange(ref _receiving,0);await TryCancel(offer.TransferId).ConfigureAwait(false);Report("Recepción cancelada");return;}
  // A recheck after the dialog or callback, since the session may have changed or the controller
  // been disposed while the user chose.
  _incoming=new IncomingFile(offer,destination,overwriteExisting:true);
  await _hub.InvokeAsync("RespondFile",offer.TransferId,true).ConfigureAwait(false);Report($"Recibiendo {offer.Name}",0,offer.Length);
 }
 async Task ChooseAndSendAsync(){
  if(_sendingBatch||_receiving!=0||_session is null)return;
  using var dialog=new OpenFileDialog{Multiselect=true,Title=UiText("Elegí los archivos que querés enviar"),RestoreDirectory=true};
  if(dialog.ShowDialog(_owner)!=DialogResult.OK)return;
  _sendingBatch=true;
  // Files are sent one after another. The first failure or cancellation stops the rest of the
  // batch.
  try{foreach(var path in dialog.FileNames)await Task.Run(()=>SendOneAsync(path)).ConfigureAwait(true);}
  catch(OperationCanceledException){Report("Transferencia cancelada");}catch(Exception ex){Report("No se pudo enviar: "+ex.Message);}
  finally{_sendingBatch=false;RefreshButtons();}
 }
 async Task SendOneAsync(string path){
  // The session is read once, so the offer uses a consistent id even if the session changes
  // mid-send.
  var session=_session??throw new OperationCanceledException();
  using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,128*1024,true);
  if(file.Length>FileProtocol.MaxFileSize)throw new IOException("El máximo por archivo es 2 GB.");
  using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
  var outgoing=new Outgoing(Guid.NewGuid().ToString("N"));
  _outgoing=outgoing;var token=outgoing.Cancellation.Token;
  try{
   Report($"Esperando destino para {Path.GetFileName(path)}");
   await _hub.InvokeAsync("OfferFile",new FileOffer(session,outgoing.Id,Path.GetFileName(path),file.Length),token).ConfigureAwait(false);
   // The receiver has 2 minutes to accept before the send fails with a timeout.
   await outgoing.Accepted.Task.WaitAsync(TimeSpan.FromMinutes(2),token).ConfigureAwait(false);
   var buffer=new byte[FileProtocol.ChunkSize];long sent=0;int count;
   while((count=await file.ReadAsync(buffer,token).ConfigureAwait(false))>0){
    hash.AppendData(buffer,0,count);
    await _hub.InvokeAsync("SendFileChunk",outgoing.Id,sent,buffer[..count],token).ConfigureAwait(false);
    sent+=count;
    var acknowledged=await outgoing.Acks.Reader.ReadAsync(token).AsTask().WaitAsync(TimeSpan.FromSeconds(30),token).ConfigureAwait(false);
    // The acknowledgement carries the receiver's running total, not the chunk size. After two full
    // 128 KiB chunks it must be 262144, and any other value aborts the send.
    if(acknowledged!=sent)throw new IOException("Confirmación de bloque incorrecta.");
    Report($"Enviando {Path.GetFileName(path)}",sent,file.Length);
   }
   await _hub.InvokeAsync("CompleteFile",outgoing.Id,Convert.ToHexString(hash.GetHashAndReset()),token).ConfigureAwait(false);
   await outgoing.Saved.Task.WaitAsync(TimeSpan.FromSeconds(30),token).ConfigureAwait(false);
   Report($"Enviado y verificado: {Path.GetFileName(path)}",1,1);
  }catch{await TryCancel(outgoing.Id).ConfigureAwait(false);throw;}finally{_outgoing=null;RefreshButtons();}
 }
 /// <summary>
 /// Best effort only. It is skipped when disconnected, limited to 5 seconds, and its errors are
 /// swallowed so that cleanup paths never throw.
 /// </summary>
 async Task TryCancel(string id){if(_hub.State!=HubConnectionState.Connected)return;try{await _hub.InvokeAsync("CancelFile",id).WaitAsync(TimeSpan.FromSeconds(5));}catch{}}
 void CleanupIncoming(){_incoming?.Dispose();_incoming=null;Interlocked.Exchange(ref _receiving,0);RefreshButtons();}
 void RefreshButtons(){Post(()=>{var active=_outgoing is not null||_receiving!=0;_send.Enabled=_session is not null&&!active&&!_sendingBatch;_cancel.Enabled=active;});}
 void Report(string text,long done=0,long total=0)=>Post(()=>{if(RevealDuringTransfer&&(_outgoing is not null||_receiving!=0))Panel.Visible=true;_status.Text=text;_progress.Value=total<=0?0:(int)Math.Clamp(done*100.0/total,0,100);RefreshButtons();});
 /// <summary>
 /// Posting is skipped before the window handle exists or after disposal, so background threads
 /// never marshal to a dead form.
 /// </summary>
 void Post(Action action){if(_disposed||_owner.IsDisposed||!_owner.IsHandleCreated)return;try{_owner.BeginInvoke(action);}catch(InvalidOperationException){}}
 /// <summary>
 /// Continuations run asynchronously so that awaiting code does not resume inside the UI callback.
 /// </summary>
 Task<T> OnUi<T>(Func<T> action){var completion=new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);if(_disposed||_owner.IsDisposed)return Task.FromCanceled<T>(new CancellationToken(true));try{_owner.BeginInvoke(()=>{try{completion.SetResult(action());}catch(Exception ex){completion.SetException(ex);}});}catch(Exception ex){completion.SetException(ex);}return completion.Task;}
 /// <summary>
 /// SetSession(null) must run before _disposed is set, because Enqueue drops work once disposed and
 /// the incoming cleanup it queues would be lost.
 /// </summary>
 public void Dispose(){SetSession(null);_disposed=true;foreach(var subscription in _subscriptions)subscription.Dispose();_queue.Writer.TryComplete();Panel.Dispose();}
 sealed class Outgoing{public Outgoing(string id){Id=id;Cancellation=new();Accepted=new(TaskCreationOptions.RunContinuationsAsynchronously);Saved=new(TaskCreationOptions.RunContinuationsAsynchronously);Acks=Channel.CreateUnbounded<long>();}public string Id{get;}public CancellationTokenSource Cancellation{get;}public TaskCompletionSource Accepted{get;}public TaskCompletionSource Saved{get;}public Channel<long>Acks{get;}}
}
