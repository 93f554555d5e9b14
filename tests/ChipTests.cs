using Prog_9022РТ018.Model.Chip;
using Prog_9022РТ018.Model.Chip.Verification;
using Prog_9022РТ018.Model.Hardware;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

// The device stand-in keeps its state in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prog_9022РТ018.Tests
{
    public class ChipTests
    {
        private readonly Programmator programmator = new Programmator();
        private readonly IChip chip;
        private readonly List<object> errors = new List<object>();
        private readonly IVerificator v40 = new Verificator(Bitness._40);

        public ChipTests()
        {
            Sector.Connected = true;
            Sector.Chip = new ulong[131072];
            Sector.ExternalSupply = false;
            Sector.ChipProgTime = 30;
            Sector.ErrorFlag = false;
            // Joined as mainVM joins them.
            programmator.onError += (s, e) => errors.Add(e);
            programmator.Open();
            chip = new chip_v_1(programmator);
        }

        private class AbortOnReport : IProgress<object>
        {
            public Action onReport;
            public void Report(object value) { onReport(); }
        }

        [Fact]
        public async Task Read_ReturnsChipWords()
        {
            Sector.Chip[0] = 0x0123456789AB;
            Sector.Chip[131071] = 0xFEDCBA987600;

            ulong[] words = await chip.ReadAsync(null);

            Assert.True(programmator.IsConnected);
            Assert.Equal(Sector.Chip, words);
        }

        [Fact]
        public async Task Write_ProgramsDataAndVerifies()
        {
            ulong[] data = new ulong[chip.MaxWordsNumber];
            data[0] = 0x0123456789AB;
            data[131071] = 0xFFFFFFFFFFFF;

            await chip.WriteAsync(data, v40, null, null);

            Assert.Equal(0x012345678900UL, Sector.Chip[0]);
            Assert.Equal(0xFFFFFFFFFF00UL, Sector.Chip[131071]);
            await chip.VerifyAsync(data, v40, null);
        }

        [Fact]
        public async Task Verify_FailsOnDifferingWord_32BitIgnoresLowBits()
        {
            Sector.Chip[3] = 0xAAAABBBBCC00;
            ulong[] data = new ulong[chip.MaxWordsNumber];
            data[3] = 0xAAAABBBB0000;

            await chip.VerifyAsync(data, new Verificator(Bitness._32), null);
            Exception e = await Assert.ThrowsAsync<Exception>(() => chip.VerifyAsync(data, v40, null));
            Assert.Contains("0x00003", e.Message);
            Assert.Contains("0xAAAABBBBCC00", e.Message);
        }

        [Fact]
        public async Task TestClear_TrueWhenBlank_FalseWithOneWord()
        {
            Assert.True(await chip.TestClearAsync(v40, null));
            Sector.Chip[100] = 0x100;
            Assert.False(await chip.TestClearAsync(v40, null));
        }

        [Fact]
        public async Task Write_OverProgrammedBit_ThrowsAndWritesNothing()
        {
            Sector.Chip[7] = 0xF00000000000;
            ulong[] data = new ulong[chip.MaxWordsNumber];
            data[7] = 0x0F0000000000;
            data[8] = 0x0F0000000000;

            OverwriteException e = await Assert.ThrowsAsync<OverwriteException>(() => chip.WriteAsync(data, v40, null, null));

            Assert.Contains("0x00007", e.Message);
            Assert.Equal(0xF00000000000UL, Sector.Chip[7]);
            Assert.Equal(0UL, Sector.Chip[8]);
        }

        [Fact]
        public async Task EmptySocket_ThrowsEmptySlot()
        {
            Sector.Chip = null;
            await Assert.ThrowsAsync<EmptySlotException>(() => chip.ReadAsync(null));
        }

        [Fact]
        public async Task Write_ChipNeeding120ms_ProgrammedBySecondPass()
        {
            Sector.ChipProgTime = 120;
            ulong[] data = new ulong[chip.MaxWordsNumber];
            data[42] = 0x123400000000;

            await chip.WriteAsync(data, v40, null, null);

            Assert.Equal(0x123400000000UL, Sector.Chip[42]);
        }

        [Fact]
        public async Task Abort_CancelsRunningRead()
        {
            AbortOnReport progress = new AbortOnReport { onReport = () => chip.Abort() };
            await Assert.ThrowsAsync<OperationCanceledException>(() => chip.ReadAsync(progress));
        }

        [Fact]
        public void PowerFromAbsentExternalSupply_Throws()
        {
            Assert.Throws<ProgrammatorException>(() => programmator.PowerON(Udd.Ext, Udd_Ext._H));
            Assert.Equal(new object[] { Errors.no_udd_ext }, errors);
        }

        [Fact]
        public void ReplyWithErrorFlag_Throws()
        {
            Sector.ErrorFlag = true;
            Assert.Throws<ProgrammatorException>(() => programmator.PowerON(Udd.Int, Udd_Ext._L));
            Assert.Equal(new object[] { Errors.data_transfer }, errors);
        }

        [Fact]
        public void PowerOffReplyWithErrorFlag_Throws()
        {
            programmator.PowerON(Udd.Int, Udd_Ext._L);
            Sector.ErrorFlag = true;
            Assert.Throws<ProgrammatorException>(() => programmator.PowerOFF());
            Assert.Equal(new object[] { Errors.data_transfer }, errors);
        }

        [Fact]
        public async Task NotConnected_ThrowsOnUsbWrite()
        {
            Sector.Connected = false;
            programmator.Open();

            Assert.False(programmator.IsConnected);
            await Assert.ThrowsAsync<ProgrammatorException>(() => chip.ReadAsync(null));
            Assert.Contains(Errors.usb_write, errors);
        }
    }
}
