/*
 * Shows a pending bank-account change for a second confirmation before it is saved. Each field is
 * rendered through Diff: a missing old value gives "新增：" plus the new text, an equal value is
 * shown as is, and a changed one shows "原：" old and "新：" new on two lines. The change is confirmed
 * with the preview token and a re-entered admin password, or cancelled when the form closes
 * unsaved.
 */
namespace TradeAssistant.Desktop;

using TradeAssistant.Core;

public sealed class BankConfirmForm:EditorForm
{bool saved; public BankConfirmForm(AppSession session,BankChangePreview preview):base("银行账户 · 二次确认","请逐项核对。只有本次确认提交后，账户才被批准使用；关闭或取消不会保存修改。"){var c=preview.Before;var d=preview.After;foreach(var pr in new[]{("收款人",Diff(c?.Beneficiary,d.Beneficiary)),("币种",Diff(c?.Currency,d.Currency)),("银行名称",Diff(c?.BankName,d.BankName)),("账号",Diff(c?.AccountNumber,d.AccountNumber)),("SWIFT/BIC",Diff(c?.SwiftBic,d.SwiftBic)),("银行地址",Diff(c?.BankAddress,d.BankAddress)),("中间行",Diff(c?.Intermediary,d.Intermediary)),("备注",Diff(c?.Notes,d.Notes)),("状态",Diff(c is null?null:(c.Enabled?"启用":"停用"),d.Enabled?"启用":"停用"))})Field(pr.Item1,new Label{Text=pr.Item2,AutoSize=true,MaximumSize=new Size(435,0)});Field("账户用途",new Label{Text=Diff(c is null?null:(c.TestOnly?"仅用于TEST模拟业务":"可用于正式业务"),d.TestOnly?"仅用于TEST模拟业务":"可用于正式业务"),AutoSize=true,MaximumSize=new Size(435,0)});var password=Input("再次输入管理员密码","confirmationPassword","",false,true);SaveButton.Text="确认并保存银行账户";
   // The saved flag is set only after ConfirmChange returns without throwing, so the close handler
   // will not cancel a change that was accepted.
   Commit=()=>{session.Banks.ConfirmChange(preview.Token,password.Text);saved=true;};
   // After a failed confirmation the button stays disabled, so the only way out is to close the
   // form, which cancels the token.
   SaveFailed=()=>{SaveButton.Enabled=false;ErrorLabel.Text+="\n请取消此页后重新核对账户，本次确认不能重复提交。";};
   // Closing for any reason clears the password box and cancels the pending change unless it was
   // confirmed.
   FormClosed+=(_,_)=>{password.Clear();if(!saved)session.Banks.CancelChange(preview.Token);};
}internal static string Diff(string? old,string value)=>old is null?"新增："+value:old==value?value:"原："+old+"\r\n新："+value;}
