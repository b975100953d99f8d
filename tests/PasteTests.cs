using System.Windows.Forms;

public class PasteTests
{
    [Fact]
    public async Task PasteLandsInTheFocusedWindow()
    {
        await using var bridge = await Bridge.Start();
        TextBox box = null!;
        await UIThreadService.Instance.InvokeAsync(() =>
        {
            var form = new Form { Left = 0, Top = 0, Width = 300, Height = 200, StartPosition = FormStartPosition.Manual };
            box = new TextBox { Dock = DockStyle.Fill, Multiline = true };
            form.Controls.Add(box);
            form.Show();
            box.Focus();
        });
        Bridge.Keys("mousemove 100 100");
        await Task.Delay(500);
        bridge.Send("paste", "hello world");
        Assert.True((bool)bridge.Next("pasteAck")["payload"]!["success"]!);
        await Task.Delay(500);
        string text = null!;
        await UIThreadService.Instance.InvokeAsync(() => text = box.Text);
        Assert.Equal("hello world", text);
    }
}
